/*
 * Reads and writes a job's schedule as a JSON object stored under the Zamanlama key, through
 * AjanAyarlari's typed object methods.
 */
namespace Erp.Ajan.Zamanlama;

using Erp.Ajan.Ayarlar;

/// <summary>İş zamanlama ayarlarının typed (JSON) deposu yüzeyi.</summary>
public static class ZamanlamaAyarUzantilari
{
    /// <summary>
    /// When no stored object comes back, the given default is returned but not written back.
    /// </summary>
    public static async Task<ZamanlamaAyari> ZamanlamaAsync(this AjanAyarlari a, string isKodu, ZamanlamaAyari varsayilan, CancellationToken ct = default)
        => await a.NesneAsync<ZamanlamaAyari>(IsAyarAnahtarlari.Zamanlama(isKodu), ct) ?? varsayilan;

    public static Task ZamanlamaYazAsync(this AjanAyarlari a, string isKodu, ZamanlamaAyari z, CancellationToken ct = default)
        => a.NesneYazAsync(IsAyarAnahtarlari.Zamanlama(isKodu), z, ct);
}
