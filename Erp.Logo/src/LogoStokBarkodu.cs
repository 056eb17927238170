namespace Erp.Logo;

/// <summary>Bir stok kartina bagli barkod satiri.</summary>
/// <param name="Barkod">Barkod degeri (EAN-8/EAN-13 veya serbest kod).</param>
/// <param name="BirimKodu">
/// Barkodun birimi. <c>null</c> ise stok kartin ana birimi kullanilir.
/// </param>
public sealed record LogoStokBarkodu(
    string Barkod,
    string? BirimKodu = null);
