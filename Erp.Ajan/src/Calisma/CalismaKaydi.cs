/*
 * Immutable record of a single job run: its trigger, timing, status, email outcome, archive folder
 * and named result values.
 */
using Erp.Ajan.Isler;

namespace Erp.Ajan.Calisma;

/// <summary>Bir iş çalışmasının kaydı.</summary>
public sealed record CalismaKaydi(
    Guid Id,
    string IsKodu,
    Tetik Tetik,
    string? Kullanici,
    DateTimeOffset Baslangic,
    DateTimeOffset? Bitis,
    string Durum,
    string Ozet,
    string? Hata,
    string? EpostaDurumu,
    string? EpostaHata,
    string? ArsivKlasoru,
    IReadOnlyDictionary<string, string> Degerler)
{
    public const string Suruyor = "Suruyor";
    /// <summary>
    /// Null while Bitis is unset, meaning the run has not finished.
    /// </summary>
    public TimeSpan? Sure => Bitis is { } b ? b - Baslangic : null;

    /// <summary>
    /// Returns null both when Degerler is null and when the name is missing.
    /// </summary>
    public string? Deger(string ad) =>
        Degerler is not null && Degerler.TryGetValue(ad, out var v) ? v : null;
}
