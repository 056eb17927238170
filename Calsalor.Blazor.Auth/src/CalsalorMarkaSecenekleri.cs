namespace Calsalor.Blazor.Auth;

/// <summary>
/// Sunucunun hizmet verdiği markalar. Kayıtlıysa sunucu kendi adına giden e-postada
/// markayı bağlantının host'undan çözer (<see cref="CalsalorMarkaCozucu"/>).
/// </summary>
public sealed class CalsalorMarkaSecenekleri
{
    /// <summary>Markalar; her biri kendi alan adlarıyla.</summary>
    public List<CalsalorMarka> Markalar { get; set; } = new();
}

/// <summary>Host'tan markayı ve markanın ürün adını çözer.</summary>
public static class CalsalorMarkaCozucu
{
    /// <summary>
    /// Host'u markaların <see cref="CalsalorMarka.AlanAdi"/>, <see cref="CalsalorMarka.Hostlar"/> ve
    /// <see cref="CalsalorMarka.AlanAliaslari"/> listelerinde arar (büyük/küçük harf duyarsız); yoksa <c>null</c>.
    /// </summary>
    public static CalsalorMarka? Coz(string? host, CalsalorMarkaSecenekleri markalar)
    {
        if (string.IsNullOrWhiteSpace(host)) return null;
        return markalar.Markalar.FirstOrDefault(m =>
            string.Equals(m.AlanAdi, host, StringComparison.OrdinalIgnoreCase)
            || m.Hostlar.Contains(host, StringComparer.OrdinalIgnoreCase)
            || m.AlanAliaslari.Contains(host, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Markanın adı (<see cref="CalsalorMarka.SirketAdi"/>); marka yoksa ya da adı boşsa yedek.</summary>
    public static string UrunAdi(CalsalorMarka? marka, string yedek)
        => string.IsNullOrWhiteSpace(marka?.SirketAdi) ? yedek : marka.SirketAdi;
}
