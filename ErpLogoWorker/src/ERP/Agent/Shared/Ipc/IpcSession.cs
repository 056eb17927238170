using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ERP.Shared.Contracts.Ipc;
using Microsoft.Extensions.Logging;

namespace ERP.Agent.Shared.Ipc;

/// <summary>
/// Bir boru baglantisi uzerinde JSON-RPC oturumu. Cerceve: <c>Content-Length: N\r\n\r\n</c> + UTF-8
/// JSON; zarf anahtarlari <c>jsonRpc</c>, <c>id</c> (metin), <c>method</c>, <c>params</c>,
/// <c>result</c> ya da <c>error{code,message}</c>. Id'siz mesaj bildirimdir; sifir uzunluklu gövde
/// baglantiyi kapatir. Istekler ayri gorevlerde calisir, yanitlar tek yazma kilidiyle gider.
/// </summary>
public sealed class IpcSession : IAsyncDisposable
{
    /// <summary>
    /// The limit counts every header byte, including the closing CRLFCRLF. A longer header throws,
    /// which ends the read loop.
    /// </summary>
    private const int BaslikSiniri = 1024;

    private static readonly JsonSerializerOptions GovdeAyari = new() { PropertyNameCaseInsensitive = true };

    private readonly Stream _akis;
    private readonly ILogger _logger;
    /// <summary>
    /// Registering the same method again replaces the earlier handler.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<JsonElement?, CancellationToken, Task<object?>>> _istekler = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Action<JsonElement?>> _bildirimler = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _yazKilit = new(1, 1);
    private readonly CancellationTokenSource _kapat = new();
    private Task _okuma = Task.CompletedTask;
    private int _disposed;

    internal IpcSession(Stream akis, ILogger logger)
    {
        _akis = akis;
        _logger = logger;
    }

    /// <summary>Istek handler'i kaydeder; parametreler <typeparamref name="TReq"/> olarak cozulur.</summary>
    public void OnRequest<TReq, TRes>(string method, Func<TReq?, CancellationToken, Task<TRes>> handler)
    {
        _istekler[method] = async (prm, ct) =>
        {
            TReq? req;
            try
            {
                // Missing or null params give default(TReq). Malformed params produce an
                // InvalidParams reply instead of OperationFailed.
                req = prm is { } p && p.ValueKind != JsonValueKind.Null ? p.Deserialize<TReq>(GovdeAyari) : default;
            }
            catch (JsonException ex)
            {
                throw new IpcException(IpcErrorCodes.InvalidParams, "Gecersiz parametre: " + ex.Message);
            }
            return await handler(req, ct).ConfigureAwait(false);
        };
    }

    /// <summary>Bildirim handler'i kaydeder (yanit gitmez).</summary>
    public void OnNotification<T>(string method, Action<T?> handler)
    {
        // A deserialization failure here is thrown from inside the notification call, where Isle
        // catches and logs it.
        _bildirimler[method] = prm =>
            handler(prm is { } p && p.ValueKind != JsonValueKind.Null ? p.Deserialize<T>(GovdeAyari) : default);
    }

    /// <summary>Karsi tarafa id'siz bildirim gonderir.</summary>
    public Task NotifyAsync(string method, object? payload, CancellationToken ct)
        => YazAsync(new JsonObject
        {
            ["jsonRpc"] = "2.0",
            ["method"] = method,
            ["params"] = payload is null ? null : JsonSerializer.SerializeToNode(payload, payload.GetType()),
        }, ct);

    /// <summary>
    /// Requests read before their handler is registered get MethodNotFound, and such notifications
    /// are dropped.
    /// </summary>
    internal void Start() => _okuma = Task.Run(OkumaDongusu);

    private async Task OkumaDongusu()
    {
        try
        {
            while (!_kapat.IsCancellationRequested)
            {
                var json = await OkuAsync(_akis, _kapat.Token).ConfigureAwait(false);
                if (json is null) break;
                Isle(json);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any read failure ends the loop silently: closed stream, oversized header, missing
            // length, truncated body or cancellation. The session does not dispose itself.
            _logger.LogDebug(ex, "IPC okuma dongusu bitti.");
        }
    }

    private void Isle(string json)
    {
        string? id = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var kok = doc.RootElement;
            if (kok.TryGetProperty("id", out var idEl) && idEl.ValueKind != JsonValueKind.Null)
                id = idEl.ValueKind == JsonValueKind.String ? idEl.GetString() : idEl.GetRawText();
            var metod = kok.TryGetProperty("method", out var mEl) && mEl.ValueKind == JsonValueKind.String ? mEl.GetString() : null;
            // Clone is needed because the document is disposed when this method returns, while the
            // request task still reads the params.
            JsonElement? prm = kok.TryGetProperty("params", out var pEl) ? pEl.Clone() : null;

            // An absent id and a JSON null id both mean a notification.
            if (id is null)
            {
                // Bildirim: yanit yok; bilinmeyen bildirim yok sayilir.
                if (metod is not null && _bildirimler.TryGetValue(metod, out var bildirim))
                {
                    try { bildirim(prm); }
                    catch (Exception ex) { _logger.LogWarning(ex, "IPC bildirimi {Method} islenemedi.", metod); }
                }
                return;
            }

            if (metod is null || !_istekler.TryGetValue(metod, out var istek))
            {
                // Fire-and-forget is acceptable here because HataYazAsync catches and logs its own
                // failures.
                _ = HataYazAsync(id, IpcErrorCodes.MethodNotFound, "Bilinmeyen metod: " + metod);
                return;
            }

            // Each request runs on its own task so a slow handler does not block reading. Replies
            // can therefore go out in a different order from the requests.
            _ = Task.Run(async () =>
            {
                try
                {
                    var sonuc = await istek(prm, _kapat.Token).ConfigureAwait(false);
                    await YazAsync(new JsonObject
                    {
                        ["jsonRpc"] = "2.0",
                        ["id"] = id,
                        ["result"] = sonuc is null ? null : JsonSerializer.SerializeToNode(sonuc, sonuc.GetType()),
                    }, _kapat.Token).ConfigureAwait(false);
                }
                catch (IpcException ex)
                {
                    await HataYazAsync(id, ex.Code, ex.Message).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (_kapat.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "IPC istegi {Method} hata verdi.", metod);
                    await HataYazAsync(id, IpcErrorCodes.OperationFailed, ex.Message).ConfigureAwait(false);
                }
            });
        }
        catch (JsonException ex)
        {
            // The id is normally null here, because parsing fails before the id is read.
            _ = HataYazAsync(id, IpcErrorCodes.ParseError, "JSON cozulemedi: " + ex.Message);
        }
    }

    private async Task HataYazAsync(string? id, int code, string message)
    {
        try
        {
            // CancellationToken.None keeps session cancellation from dropping the error reply. Any
            // write failure is only logged.
            await YazAsync(new JsonObject
            {
                ["jsonRpc"] = "2.0",
                ["id"] = id,
                ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
            }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "IPC hata yaniti yazilamadi.");
        }
    }

    private async Task YazAsync(JsonObject zarf, CancellationToken ct)
    {
        // The length counts UTF-8 bytes, not characters, so "ç" adds 2. Encoding happens outside
        // the lock to keep the lock short.
        var govde = Encoding.UTF8.GetBytes(zarf.ToJsonString());
        var baslik = Encoding.ASCII.GetBytes(string.Create(CultureInfo.InvariantCulture, $"Content-Length: {govde.Length}\r\n\r\n"));
        // The lock keeps one frame's header and body together when several request tasks reply at
        // once.
        await _yazKilit.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _akis.WriteAsync(baslik, ct).ConfigureAwait(false);
            await _akis.WriteAsync(govde, ct).ConfigureAwait(false);
            await _akis.FlushAsync(ct).ConfigureAwait(false);
        }
        finally { _yazKilit.Release(); }
    }

    /// <summary>Bir cerceve okur; akis kapandiysa ya da govde sifir uzunluktaysa null.</summary>
    private static async Task<string?> OkuAsync(Stream s, CancellationToken ct)
    {
        var baslik = new List<byte>(64);
        var tek = new byte[1];
        while (true)
        {
            // Reading one byte at a time ensures no body bytes are consumed together with the
            // header.
            if (await s.ReadAsync(tek, ct).ConfigureAwait(false) == 0) return null;
            baslik.Add(tek[0]);
            if (baslik.Count > BaslikSiniri) throw new InvalidDataException("IPC cerceve basligi cok uzun.");
            if (baslik.Count >= 4 && baslik[^4] == '\r' && baslik[^3] == '\n' && baslik[^2] == '\r' && baslik[^1] == '\n') break;
        }
        int uzunluk = -1;
        // The last valid Content-Length line wins. NumberStyles.None rejects signs and overflow,
        // so "-1", "+5" or a too-large value leave -1 and the frame fails.
        foreach (var h in Encoding.ASCII.GetString([.. baslik]).Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
        {
            int i = h.IndexOf(':');
            if (i > 0 && h[..i].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                      && int.TryParse(h[(i + 1)..].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n))
                uzunluk = n;
        }
        if (uzunluk < 0) throw new InvalidDataException("IPC cercevesinde Content-Length yok.");
        // A zero-length body is the close signal, not an empty message.
        if (uzunluk == 0) return null;
        var govde = new byte[uzunluk];
        await s.ReadExactlyAsync(govde, ct).ConfigureAwait(false);
        return Encoding.UTF8.GetString(govde);
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call does any work, so repeated or concurrent disposal is harmless.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _kapat.Cancel();
        // Disposing the stream unblocks a pending read that cancellation alone may not end.
        try { await _akis.DisposeAsync().ConfigureAwait(false); } catch { }
        // The wait is bounded at 2 seconds. A loop still running after that is not awaited any
        // further.
        try { await _okuma.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch { }
        _kapat.Dispose();
        _yazKilit.Dispose();
    }
}
