/*
 * Queues log events in memory and ships them from one background loop as JSON batches over HTTP
 * POST, writing any batch that cannot be sent to a spool file. WriteAsync only enqueues into a
 * bounded queue that drops its oldest entry when full, so callers never wait on the network. Each
 * time the loop wakes it resends up to five spooled files, then sends or spools up to BatchSize
 * new events. FlushAsync drains a few batches from the same queue, and DisposeAsync closes it and
 * waits a bounded time for the loop.
 */
namespace ERP.Logging.Sinks;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;
using ERP.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

/// <summary>
/// Opsiyonel cloud log sink. Arka planda batch'leyerek HTTP POST eder; gonderilemeyen
/// batch'ler SpoolDirectory'ye spool edilir ve sonraki dongulerde tekrar denenir.
/// </summary>
public sealed class CloudUploadSink : IErpLogSink, IAsyncDisposable
{
    private readonly CloudUploadSinkOptions _options;
    private readonly Channel<ErpLogEvent> _queue;
    private readonly CancellationTokenSource _cts = new();
    private readonly HttpClientHandler _handler;
    private readonly HttpClient _http;
    private readonly Uri _logsEndpointUri;
    private readonly Task _loop;
    private bool _disposed;

    public CloudUploadSink(IOptions<CloudUploadSinkOptions> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options.Value;

        // A blank base address fails here, so the empty default from the options class must be
        // replaced.
        ArgumentException.ThrowIfNullOrWhiteSpace(_options.CloudBaseUrl);
        Directory.CreateDirectory(_options.SpoolDirectory);

        // At 10000 queued events a new write evicts the oldest one instead of blocking or failing.
        _queue = Channel.CreateBounded<ErpLogEvent>(new BoundedChannelOptions(10000)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        });

        _handler = new HttpClientHandler
        {
            CheckCertificateRevocationList = true
        };

        // disposeHandler is false, so DisposeAsync disposes the handler itself after the client.
        // The 20 second timeout surfaces as a cancellation exception that SendOrSpoolAsync still
        // spools, because its own token is not cancelled.
        _http = new HttpClient(_handler, disposeHandler: false)
        {
            BaseAddress = new Uri(_options.CloudBaseUrl),
            Timeout = TimeSpan.FromSeconds(20)
        };

        // Resolved against BaseAddress by standard URI rules, so a path starting with "/" replaces
        // any path in the base URL.
        _logsEndpointUri = new Uri(_options.LogsEndpointPath, System.UriKind.Relative);
        _loop = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    public string Name => "cloud-upload";

    public ValueTask WriteAsync(ErpLogEvent logEvent, CancellationToken cancellationToken)
    {
        if (_disposed)
        {
            return ValueTask.CompletedTask;
        }

        // The result is ignored; in drop-oldest mode a write only fails once the writer is
        // completed.
        _queue.Writer.TryWrite(logEvent);

        return ValueTask.CompletedTask;
    }

    public async ValueTask FlushAsync(CancellationToken cancellationToken)
    {
        // Each round sends at most one batch, so with BatchSize 50 one flush moves up to 150
        // events and stops early once the queue reads empty.
        const int maxRounds = 3;
        for (int round = 0; round < maxRounds; round++)
        {
            await TryFlushBatchAsync(cancellationToken).ConfigureAwait(false);
            if (_queue.Reader.Count == 0)
            {
                break;
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Completing the writer lets WaitToReadAsync return false once the queue is drained,
        // ending the loop normally; the 5 second cancel bounds the wait if sending hangs.
        _queue.Writer.TryComplete();
        try
        {
            _cts.CancelAfter(TimeSpan.FromSeconds(5));
            await _loop.ConfigureAwait(false);
        }
        catch
        {
        }

        _http.Dispose();
        _handler.Dispose();
        _cts.Dispose();
    }

    /// <summary>Kanali (Channel&lt;T&gt;) surekli okuyup belirli araliklarla/boyutla batch'leyerek gonderim yapan arka plan dongusu.</summary>
    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        // Clamped to at least one second so a zero or negative setting cannot make the loop spin.
        TimeSpan interval = TimeSpan.FromSeconds(Math.Max(1, _options.FlushIntervalSeconds));
        ChannelReader<ErpLogEvent> reader = _queue.Reader;
        var batch = new List<ErpLogEvent>(_options.BatchSize);

        try
        {
            while (await reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Spooled batches go before new events, keeping uploads roughly oldest first.
                await ReplayDiskSpoolAsync(cancellationToken).ConfigureAwait(false);

                batch.Clear();
                while (batch.Count < _options.BatchSize && reader.TryRead(out ErpLogEvent? logEvent))
                {
                    batch.Add(logEvent);
                }

                // An empty read happens when FlushAsync took the items first; waiting an interval
                // avoids looping at once.
                if (batch.Count == 0)
                {
                    await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                await SendOrSpoolAsync(batch, cancellationToken).ConfigureAwait(false);

                // A full batch means more may be waiting, so the loop goes straight on. With
                // BatchSize 50 and 120 queued, it sends 50 and 50 at once, then 20, then pauses.
                if (batch.Count < _options.BatchSize)
                {
                    try
                    {
                        await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task TryFlushBatchAsync(CancellationToken cancellationToken)
    {
        var batch = new List<ErpLogEvent>(_options.BatchSize);
        while (batch.Count < _options.BatchSize && _queue.Reader.TryRead(out ErpLogEvent? logEvent))
        {
            batch.Add(logEvent);
        }

        if (batch.Count > 0)
        {
            await SendOrSpoolAsync(batch, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Batch'i sunucuya POST etmeyi dener; basarisizsa (ag/sunucu hatasi) SpoolDirectory'ye spool — sonraki dongu basinda ReplayDiskSpoolAsync ile tekrar denenir.</summary>
    private async Task SendOrSpoolAsync(IReadOnlyList<ErpLogEvent> batch, CancellationToken cancellationToken)
    {
        object payload = BuildPayload(batch);
        try
        {
            using HttpResponseMessage resp = await _http.PostAsJsonAsync(_logsEndpointUri, payload, JsonOpts, cancellationToken).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                await SpoolToDiskAsync(payload, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of this sink's own token escapes unspooled; timeouts, network
            // errors and failed statuses are all spooled.
            await SpoolToDiskAsync(payload, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task SpoolToDiskAsync(object payload, CancellationToken cancellationToken)
    {
        try
        {
            // UTC time to the millisecond comes first so ordinal name order follows write order,
            // and the GUID keeps names unique within one millisecond.
            string fileName = $"{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.json";
            string path = Path.Combine(_options.SpoolDirectory, fileName);
            await using var fs = File.Create(path);
            await JsonSerializer.SerializeAsync(fs, payload, JsonOpts, cancellationToken).ConfigureAwait(false);
            // Runs after every write, so the spool directory stays bounded by MaxSpoolFiles.
            EvictOldSpool();
        }
        catch (Exception ex)
        {
            try
            {
                // Spool failures go only to standard error, and even that is guarded so nothing
                // throws back into the loop.
                await Console.Error.WriteLineAsync("[CloudUploadSink] spool yazim hatasi: " + ex.Message).ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    /// <summary>Sonraki batch'ten once spool dizininde biriken dosyalari yeniden gondermeyi dener — basarili olanlar silinir, ilk hatada durur.</summary>
    private async Task ReplayDiskSpoolAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The oldest five by file name, so one pass replays a bounded number of files.
            string[] files = Directory.EnumerateFiles(_options.SpoolDirectory, "*.json")
                .OrderBy(f => f, StringComparer.Ordinal)
                .Take(5)
                .ToArray();

            foreach (string path in files)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    // FileShare.Delete lets File.Delete remove the file while this stream is still
                    // open.
                    await using FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                    using var content = new StreamContent(fs);
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    HttpResponseMessage resp = await _http.PostAsync(_logsEndpointUri, content, cancellationToken).ConfigureAwait(false);
                    using (resp)
                    {
                        if (resp.IsSuccessStatusCode)
                        {
                            File.Delete(path);
                        }
                        else
                        {
                            // The first rejected or failed file ends the pass, so later files wait
                            // for the next wakeup and order is kept.
                            break;
                        }
                    }
                }
                catch
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            try
            {
                await Console.Error.WriteLineAsync("[CloudUploadSink] spool replay hatasi: " + ex.Message).ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    /// <summary><see cref="CloudUploadSinkOptions.MaxSpoolFiles"/>'i asan en eski spool dosyalarini (son yazma zamanina gore) siler.</summary>
    private void EvictOldSpool()
    {
        try
        {
            List<FileInfo> files = Directory.EnumerateFiles(_options.SpoolDirectory, "*.json")
                .Select(p => new FileInfo(p))
                .OrderBy(fi => fi.LastWriteTimeUtc)
                .ToList();

            // Oldest by last write time go first; with 53 files and MaxSpoolFiles 50, three are
            // deleted, and zero or fewer removable skips the loop.
            int removable = files.Count - _options.MaxSpoolFiles;
            for (int i = 0; i < removable; i++)
            {
                try
                {
                    files[i].Delete();
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    private object BuildPayload(IReadOnlyList<ErpLogEvent> batch)
    {
        var items = new List<object>(batch.Count);
        foreach (ErpLogEvent logEvent in batch)
        {
            // Each event is flattened to strings: timestamp in round-trip format, level as its
            // enum name, exception as type, message and stack trace, and every property value
            // through ToString, with null kept as null.
            items.Add(new
            {
                timestamp = logEvent.Timestamp.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                level = logEvent.Level.ToString(),
                category = logEvent.Category,
                eventId = logEvent.EventId.Id,
                eventName = logEvent.EventId.Name,
                message = logEvent.Message,
                exception = logEvent.Exception is null ? null : logEvent.Exception.GetType().FullName + ": " + logEvent.Exception.Message + "\n" + logEvent.Exception.StackTrace,
                properties = logEvent.Properties.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString(), StringComparer.Ordinal),
                scopes = logEvent.Scopes
            });
        }

        return new
        {
            agent = _options.AgentId,
            sentAt = DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            batch = items
        };
    }

    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);
}
