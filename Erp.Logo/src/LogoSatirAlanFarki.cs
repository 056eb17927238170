namespace Erp.Logo;

/// <summary>
/// Bir satır alanındaki fark / düzeltme kaydı: eski ve yeni değer, durum,
/// isteğe bağlı neden ve doğrulayan bilgisi.
/// </summary>
public sealed record LogoSatirAlanFarki(
    int SatirRef,
    string Alan,
    string? Eski,
    string? Yeni,
    string Durum,
    string? Neden = null,
    string? Dogrulanan = null);
