namespace Erp.Logo;

/// <summary>
/// Tahsilat fişi tipi seçimi: 3 = Tahsilat, 70 = Kredi Kartı Fişi.
/// </summary>
public static class LogoFisTuru
{
    /// <summary>
    /// Chosen when the method name is empty, whitespace or lacks POS.
    /// </summary>
    public const int Tahsilat = 3;
    public const int KrediKartiFisi = 70;

    /// <summary>Yöntem adından Logo fiş tipi. Adda POS geçiyorsa (büyük/küçük harf
    /// duyarsız) 70, değilse 3.</summary>
    public static int Belirle(string? yontemAd)
        => string.IsNullOrWhiteSpace(yontemAd) || !yontemAd.Contains("POS", StringComparison.OrdinalIgnoreCase)
            ? Tahsilat : KrediKartiFisi;
}
