namespace Erp.Logo;

/// <summary>Bir stok varyantinin ozellik/deger ikilisi.</summary>
/// <param name="OzellikKodu">Ozellik kodu (orn "KUM", "RENK").</param>
/// <param name="Deger">Ozellik degeri (orn "001", "M").</param>
public sealed record LogoVaryantOzelligi(string OzellikKodu, string Deger);

/// <summary>
/// Bir stok kartı icin varyant satırı; segmentleri (kumas, ebat, renk, desen vb.)
/// ozellik/deger ikilileri olarak tutar.
/// </summary>
/// <param name="Kod">Varyant kodu.</param>
/// <param name="Ad">Varyant aciklamasi.</param>
/// <param name="Ozellikler">Varyantın sahip oldugu ozellik/deger ikilileri.</param>
public sealed record LogoStokVaryanti(
    string Kod,
    string Ad,
    IReadOnlyList<LogoVaryantOzelligi> Ozellikler);
