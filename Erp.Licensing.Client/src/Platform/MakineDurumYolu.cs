namespace Erp.Platform;

/// <summary>
/// Makine kapsamlı durum klasörleri: <c>{kök}/Erp/{alan}/{ürün segmenti}</c>. Windows'ta kök
/// ProgramData, diğer sistemlerde kullanıcının yerel uygulama verisi klasörüdür.
/// </summary>
public static class MakineDurumYolu
{
    /// <summary>Tüm durum klasörlerinin kökü.</summary>
    public static string Kok => Path.Combine(Environment.GetFolderPath(OperatingSystem.IsWindows()
        ? Environment.SpecialFolder.CommonApplicationData
        : Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Erp");

    /// <summary>Ürün kodunu klasör adına çevirir: harf, rakam, '-', '_' ve '.' dışı karakterler tireye döner.</summary>
    public static string Segment(string productCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(productCode);
        var temiz = new string(productCode.Trim().Select(k => char.IsLetterOrDigit(k) || k is '-' or '_' or '.' ? k : '-').ToArray()).Trim('.');
        return temiz.Length == 0 ? "urun" : temiz;
    }

    /// <summary>Alan ve ürün için klasör yolu; oluşturulmaz.</summary>
    public static string Klasor(string alan, string productCode) => Path.Combine(Kok, alan, Segment(productCode));

    /// <summary>Klasörü oluşturur ve yolunu döner.</summary>
    public static string Hazirla(string alan, string productCode) => Directory.CreateDirectory(Klasor(alan, productCode)).FullName;

    /// <summary>
    /// Eski yoldaki dosya ya da klasörü yenisine taşır; yalnız eski varsa ve yeni yoksa taşır ve
    /// <see langword="true"/> döner.
    /// </summary>
    public static bool EskiyiTasi(string eskiYol, string yeniYol)
    {
        if (File.Exists(yeniYol) || Directory.Exists(yeniYol)) return false;
        var ust = Path.GetDirectoryName(Path.GetFullPath(yeniYol));
        if (File.Exists(eskiYol))
        {
            if (ust is not null) Directory.CreateDirectory(ust);
            File.Move(eskiYol, yeniYol);
            return true;
        }
        if (Directory.Exists(eskiYol))
        {
            if (ust is not null) Directory.CreateDirectory(ust);
            Directory.Move(eskiYol, yeniYol);
            return true;
        }
        return false;
    }
}
