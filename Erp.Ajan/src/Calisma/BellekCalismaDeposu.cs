/*
 * Keeps run records in memory, keyed by Id, in a ConcurrentDictionary. Starting and finishing both
 * store the record under its Id, so the instance passed last is the one kept. Each query filters
 * and sorts a snapshot of the values.
 */
using System.Collections.Concurrent;

namespace Erp.Ajan.Calisma;

/// <summary>Bellekte tutulan çalışma kaydı deposu.</summary>
public sealed class BellekCalismaDeposu : ICalismaDeposu
{
    private readonly ConcurrentDictionary<Guid, CalismaKaydi> _d = new();

    public Task BaslatAsync(CalismaKaydi k, CancellationToken ct = default) { _d[k.Id] = k; return Task.CompletedTask; }
    public Task BitirAsync(CalismaKaydi k, CancellationToken ct = default) { _d[k.Id] = k; return Task.CompletedTask; }

    /// <summary>
    /// A null isKodu means all jobs. Results are newest first, and adet is not clamped here.
    /// </summary>
    public Task<IReadOnlyList<CalismaKaydi>> SonAsync(string? isKodu, int adet, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<CalismaKaydi>>(_d.Values
            .Where(k => isKodu is null || k.IsKodu == isKodu)
            .OrderByDescending(k => k.Baslangic).Take(adet).ToList());

    public Task<CalismaKaydi?> GetirAsync(Guid id, CancellationToken ct = default) =>
        Task.FromResult(_d.TryGetValue(id, out var k) ? k : null);

    public Task<CalismaKaydi?> OncekiAsync(string isKodu, DateTimeOffset once, CancellationToken ct = default) =>
        Task.FromResult(_d.Values
            .Where(k => k.IsKodu == isKodu && k.Baslangic < once && k.Durum is "Basarili" or "Uyari")
            .OrderByDescending(k => k.Baslangic).FirstOrDefault());
}
