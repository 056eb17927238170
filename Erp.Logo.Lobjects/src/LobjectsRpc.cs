/*
 * Sends JSON requests over one stream and matches each response to its caller by id. CagirAsync
 * stores a TaskCompletionSource in _bekleyen under a new id, sends the frame under the write lock,
 * and waits with a timeout. A single background loop reads frames, and Isle completes the matching
 * entry. When that loop ends, every waiting call fails with code 0, which marks the worker for
 * renewal.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Erp.Logo.Lobjects;

/// <summary>
/// İstek/yanıt eşleştirmeli istemci: yanıtlar <c>id</c> ile uygun TCS'lere teslim edilir; çerçeve okuyan tek
/// arka plan döngüsü bağlantının tamamını boşaltır (yanıtlar id sırasıyla gelmeyebilir).
/// Kapatılırken iç jeton iptal edilir, akış kapatılır ve okuma döngüsü kısa süre beklenir.
/// </summary>
public sealed class LobjectsRpc : IAsyncDisposable
{
    private readonly Stream _akis;
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _bekleyen = new();
    private readonly Task _okuma;
    private readonly CancellationTokenSource _kapat = new();
    private readonly SemaphoreSlim _yazKilit = new(1, 1);
    /// <summary>
    /// Incremented atomically so that concurrent callers get distinct ids. The first id is "1".
    /// </summary>
    private long _sira;

    public LobjectsRpc(Stream akis)
    {
        _akis = akis;
        _okuma = Task.Run(OkumaDongusu);
    }

    /// <summary>
    /// Becomes true once the read loop ends for any reason. This covers a closed stream, a read or
    /// parse error, and disposal.
    /// </summary>
    public bool Koptu => _okuma.IsCompleted;

    public async Task<JsonElement> CagirAsync(string metod, object? prm, TimeSpan zamanAsimi, CancellationToken ct)
    {
        if (Koptu) throw new LobjectsHatasi(0, "LObjects worker bağlantısı kopmuş.");
        var id = Interlocked.Increment(ref _sira).ToString(CultureInfo.InvariantCulture);
        // Continuations run asynchronously, so a caller's code never runs on the read loop and
        // holds up later responses.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before sending, so a fast response can still find it.
        _bekleyen[id] = tcs;
        try
        {
            await GonderAsync(new JsonObject { ["jsonRpc"] = "2.0", ["id"] = id, ["method"] = metod, ["params"] = prm is null ? null : JsonSerializer.SerializeToNode(prm) }, ct);
            using var sure = CancellationTokenSource.CreateLinkedTokenSource(ct);
            sure.CancelAfter(zamanAsimi);
            // Only the timeout becomes a code 0 error. A cancellation from the caller's own token
            // propagates unchanged. The finally block removes the entry, so a late response is
            // dropped in Isle.
            try { return await tcs.Task.WaitAsync(sure.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { throw new LobjectsHatasi(0, $"LObjects '{metod}' {zamanAsimi.TotalSeconds:0} sn içinde yanıt vermedi."); }
        }
        finally { _bekleyen.TryRemove(id, out _); }
    }

    /// <summary>
    /// A notification has no id, so no reply is awaited.
    /// </summary>
    public Task BildirAsync(string metod, CancellationToken ct) =>
        GonderAsync(new JsonObject { ["jsonRpc"] = "2.0", ["method"] = metod }, ct);

    private async Task GonderAsync(JsonObject zarf, CancellationToken ct)
    {
        // Holding the lock stops the header and body of one frame from interleaving with another
        // sender's frame.
        await _yazKilit.WaitAsync(ct);
        // An IOException becomes a code 0 error, so the manager drops the worker.
        try { await LobjectsCerceve.YazAsync(_akis, zarf.ToJsonString(), ct); }
        catch (IOException ex) { throw new LobjectsHatasi(0, "LObjects worker'a yazılamadı: " + ex.Message); }
        finally { _yazKilit.Release(); }
    }

    private async Task OkumaDongusu()
    {
        try
        {
            while (!_kapat.IsCancellationRequested)
            {
                // A null result means the stream closed or a zero-length frame arrived, and the
                // loop ends either way.
                var json = await LobjectsCerceve.OkuAsync(_akis, _kapat.Token);
                if (json is null) break;
                Isle(json);
            }
        }
        catch (Exception) { /* bağlantı koptu */ }
        // Fails every call still waiting, including calls whose responses never arrived.
        foreach (var (_, tcs) in _bekleyen)
            tcs.TrySetException(new LobjectsHatasi(0, "LObjects worker bağlantısı kapandı."));
    }

    private void Isle(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var koku = doc.RootElement;
        // Messages with no id, or with a null id, are ignored.
        if (!koku.TryGetProperty("id", out var idEl) || idEl.ValueKind == JsonValueKind.Null) return; // bildirim — şu an işlenmiyor
        // A numeric id is matched by its raw text, so id 7 finds the key "7".
        var id = idEl.ValueKind == JsonValueKind.String ? idEl.GetString()! : idEl.GetRawText();
        if (!_bekleyen.TryGetValue(id, out var tcs)) return;
        // A missing or non-integer error code falls back to IcHata (-32603). The result is cloned
        // because the document is disposed when this method returns. If there is no result, a
        // default element is returned.
        if (koku.TryGetProperty("error", out var hata) && hata.ValueKind == JsonValueKind.Object)
        {
            var kod = hata.TryGetProperty("code", out var kEl) && kEl.ValueKind == JsonValueKind.Number && kEl.TryGetInt32(out var k) ? k : LobjectsHatasi.IcHata;
            var gd = hata.TryGetProperty("message", out var gEl) ? gEl.GetString() ?? "" : "";
            tcs.TrySetException(new LobjectsHatasi(kod, gd));
        }
        else tcs.TrySetResult(koku.TryGetProperty("result", out var sonuc) ? sonuc.Clone() : default);
    }

    public async ValueTask DisposeAsync()
    {
        // The token is cancelled and the stream is disposed to unblock the pending read. The
        // method then waits at most 2 seconds for the loop and ignores any errors.
        _kapat.Cancel();
        try { await _akis.DisposeAsync(); } catch { }
        try { await _okuma.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        _kapat.Dispose();
        _yazKilit.Dispose();
    }
}
