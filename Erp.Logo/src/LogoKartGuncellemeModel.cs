/*
 * Records for a card update request, its per-field differences, and the result that carries them.
 */
namespace Erp.Logo;

public sealed record LogoKartGuncelleme(LogoKartTuru Tur, string Kod, int? LogicalRef,
    IReadOnlyDictionary<string, string> Alanlar, IReadOnlyDictionary<string, string>? Beklenen = null);

/// <summary>
/// A status of "changed" is the only one counted by DegisenSayisi or included in undo requests.
/// </summary>
public sealed record LogoAlanFarki(string Alan, string? Eski, string? Yeni, string Durum, string? Neden = null, string? Dogrulanan = null);

public sealed record LogoKartGuncellemeSonucu(bool Basarili, bool Bulundu, int? LogicalRef, string? Kod,
    bool Kuru, bool Yazildi, IReadOnlyList<LogoAlanFarki> Farklar, string? Hata)
{
    public int DegisenSayisi => Farklar.Count(f => f.Durum == "changed");
}
