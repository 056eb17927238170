namespace BorcTakip.Guncelleme;

/// <summary>Bu kurulumun güncelleyiciyle paylaştığı sabitler.</summary>
public static class GuncelleyiciSabitleri
{
    /// <summary>
    /// The product code is also the name of the product folder under ProgramData\ErpUpdate.
    /// </summary>
    public const string UrunKodu = "BORCTAKIP";
    /// <summary>
    /// Derived from the product code, for example "ERP Update BORCTAKIP".
    /// </summary>
    public const string GorevAdi = "ERP Update " + UrunKodu;

    /// <summary>Kurulumun içindeki güncelleyici.</summary>
    public const string UygulayiciExe = "Erp.Update.Applier.exe";

    /// <summary>Güncellenen uygulamanın dosya adı.</summary>
    public const string UygulamaExe = "BorcTakip.App.exe";

    /// <summary>Ayar dosyasının adı.</summary>
    public const string AyarDosyasi = "ayarlar.json";

    /// <summary>
    /// Wildcard file pattern for the applier's log files.
    /// </summary>
    public const string GunlukDeseni = "uygulayici-*.log";

    /// <summary>Varsayılan gecelik denetim saati.</summary>
    public const string VarsayilanSaat = "03:40";

    /// <summary>ProgramData altındaki ürün klasörü.</summary>
    public static string Klasor => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ErpUpdate", UrunKodu);
}
