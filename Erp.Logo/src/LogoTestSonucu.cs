namespace Erp.Logo;

/// <summary>Firma numarası ve adı.</summary>
public sealed record LogoFirmaBilgisi(int No, string Ad);

/// <summary>Bağlantı denemesinin sonucu ve bulunan firmalar.</summary>
public sealed record LogoTestSonucu(
    bool Basarili,
    string Neden,
    IReadOnlyList<LogoFirmaBilgisi> Firmalar);
