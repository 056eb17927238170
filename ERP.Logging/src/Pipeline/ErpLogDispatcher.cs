using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace ERP.Logging.Pipeline;

/// <summary>Drains the channel and fans each event out to every configured sink. Owned by the hosted service.</summary>
internal sealed class ErpLogDispatcher : IAsyncDisposable
{
    private readonly ErpLogChannel _channel;
    private readonly IReadOnlyList<IErpLogSink> _sinks;
    private readonly TimeSpan _flushTimeout;
    private readonly CancellationTokenSource _stoppingCts = new();
    private Task? _processingLoop;

    public ErpLogDispatcher(
        ErpLogChannel channel,
        IEnumerable<IErpLogSink> sinks,
        IOptions<ErpLoggerOptions> options)
    {
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(sinks);
        ArgumentNullException.ThrowIfNull(options);

        _channel = channel;
        // The sinks are copied once, so the set is fixed for the life of the dispatcher.
        _sinks = sinks.ToArray();
        _flushTimeout = options.Value.FlushTimeout;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The loop uses the dispatcher's own token, not the startup token, so it runs until
        // StopAsync cancels it.
        _processingLoop = Task.Run(() => ProcessAsync(_stoppingCts.Token), cancellationToken);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Completing first lets the loop drain what is queued and then end by itself.
        _channel.Complete();

        if (_processingLoop is not null)
        {
            try
            {
                // Draining is bounded by FlushTimeout. After that the loop is cancelled, and any
                // events still queued are lost.
                await _processingLoop.WaitAsync(_flushTimeout, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // Intentionally swallowed: the host may be shutting down; logging must not block shutdown.
            }
            catch (OperationCanceledException)
            {
            }
        }

        try
        {
            await _stoppingCts.CancelAsync().ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            // DisposeAsync may have already disposed the CTS; nothing to cancel.
        }

        // A fresh timeout is used because the drain above may already have spent its own.
        using var flushCts = new CancellationTokenSource(_flushTimeout);
        foreach (var sink in _sinks)
        {
            try
            {
                await sink.FlushAsync(flushCts.Token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Bulkheaded per-cycle above; flush failures are never re-thrown into shutdown.
            }
        }
    }

    private async Task ProcessAsync(CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var logEvent in _channel.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                foreach (var sink in _sinks)
                {
                    try
                    {
                        // Sinks run in turn for each event, so a slow sink delays all later sinks
                        // and events.
                        await sink.WriteAsync(logEvent, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // Per-sink bulkhead: one failing sink must not stop other sinks, and must never propagate
                        // into the app's log call site.
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Draining did not finish within the shutdown timeout; remaining events are abandoned.
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Stop runs before the sinks are disposed, so no write races with a disposal.
            await StopAsync(CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _stoppingCts.Dispose();
            foreach (var sink in _sinks)
            {
                try { await sink.DisposeAsync().ConfigureAwait(false); }
                catch (Exception) { }
            }
        }
    }
}

/// <summary>
/// Hosted service that owns the dispatcher's lifecycle. A separately-declared hosted service (rather than the
/// dispatcher implementing both) keeps the dispatcher re-usable in tests and makes startup/shutdown intent explicit.
/// </summary>
internal sealed class ErpLogDispatcherHostedService : IHostedService
{
    private readonly ErpLogDispatcher _dispatcher;

    public ErpLogDispatcherHostedService(ErpLogDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public Task StartAsync(CancellationToken cancellationToken) => _dispatcher.StartAsync(cancellationToken);
    public Task StopAsync(CancellationToken cancellationToken) => _dispatcher.StopAsync(cancellationToken);
}
