using System.Globalization;
using System.Reflection;

namespace Erp.Licensing.Client;

/// <summary>
/// Lisans istemcisinin ayarları (<c>ErpLicensing</c> bölümü): sunucu, ürün, açık anahtarlar,
/// yerel durum dosyaları ve kapının ritmi. İptalli <c>kid</c> ve çevrimdışı dosya listeleri
/// süreç içinde burada tutulur.
/// </summary>
public sealed class ErpLicensingOptions
{
    public const string Section = "ErpLicensing";

    /// <summary>Lisans sunucusunun taban adresi (http/https).</summary>
    public string ServerUrl { get; set; } = "";

    /// <summary>Kurulumun API anahtarı; boşsa ve <see cref="AutomaticEnrollment"/> açıksa kayıtla alınır.</summary>
    public string ApiKey { get; set; } = "";

    /// <summary>Ürün kodu; yerel durum klasörü de bununla ayrılır.</summary>
    public string ProductCode { get; set; } = "";

    /// <summary>Aktivasyonda gönderilen lisans anahtarı.</summary>
    public string LicenseKey { get; set; } = "";

    /// <summary>Sunucuya bildirilen cihaz adı (varsayılan makine adı).</summary>
    public string CihazAdi { get; set; } = Environment.MachineName;

    /// <summary>Sunucuya bildirilen uygulama sürümü (varsayılan giriş derlemesinin sürümü).</summary>
    public string UygulamaSurumu { get; set; } =
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>İmzalı yanıtları doğrulayan açık anahtarlar (kid + PEM).</summary>
    public IList<ObtaZaPublicKey> PublicKeys { get; set; } = new List<ObtaZaPublicKey>();

    /// <summary>Lisans önbelleği dosyası; boşsa ürün klasöründe.</summary>
    public string? CacheFile { get; set; }

    /// <summary>İptalli kid listesi dosyası; boşsa ürün klasöründe.</summary>
    public string? RevokedFile { get; set; }

    /// <summary>Çevrimdışı lisans dosyası; boşsa ürün klasöründe.</summary>
    public string? OfflineLicenseFile { get; set; }

    /// <summary>Kurulum kimliği dosyası; boşsa ürün klasöründe.</summary>
    public string? InstallationFile { get; set; }

    /// <summary>Giden HTTP çağrılarının zaman aşımı (sn). Varsayılan 15.</summary>
    public int TimeoutSec { get; set; } = 15;

    /// <summary>Grant TTL taşımadığında kullanılan heartbeat aralığı (sn).</summary>
    public int HeartbeatSec { get; set; } = 3600;

    /// <summary>Grant kendi süresini taşımadığında sunucuya ulaşılamazken tanınan ek süre (saat).</summary>
    public int GraceHours { get; set; } = 72;

    /// <summary>API anahtarı yokken kurulumu sunucuya otomatik kaydet.</summary>
    public bool AutomaticEnrollment { get; set; } = true;

    /// <summary>Doğrulamada istenen modül kodları.</summary>
    public IList<string> RequiredModules { get; set; } = new List<string>();

    /// <summary>Tüm eksikleri toplar.</summary>
    public IReadOnlyList<string> Hatalar()
    {
        var hatalar = new List<string>();
        if (string.IsNullOrWhiteSpace(ServerUrl))
            hatalar.Add($"{Section}:ServerUrl boş.");
        else if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out var taban) || (taban.Scheme != Uri.UriSchemeHttps && taban.Scheme != Uri.UriSchemeHttp))
            hatalar.Add($"{Section}:ServerUrl geçerli bir http/https adresi değil: " + ServerUrl);
        if (string.IsNullOrWhiteSpace(ProductCode)) hatalar.Add($"{Section}:ProductCode boş.");
        if (string.IsNullOrWhiteSpace(ApiKey) && !AutomaticEnrollment)
            hatalar.Add($"{Section}:ApiKey boş ve otomatik kayıt kapalı.");
        for (var i = 0; i < PublicKeys.Count; i++)
        {
            if (string.IsNullOrWhiteSpace(PublicKeys[i].Kid)) hatalar.Add($"{Section}:PublicKeys[{i}].Kid boş.");
            if (string.IsNullOrWhiteSpace(PublicKeys[i].Pem)) hatalar.Add($"{Section}:PublicKeys[{i}].Pem boş.");
        }
        if (TimeoutSec is < 1 or > 300) hatalar.Add($"{Section}:TimeoutSec 1–300 aralığında olmalı.");
        if (GraceHours < 0) hatalar.Add($"{Section}:GraceHours negatif olamaz.");
        return hatalar;
    }

    /// <summary>Eksik varsa <see cref="LicenseConfigurationException"/> fırlatır.</summary>
    public void Dogrula()
    {
        var hatalar = Hatalar();
        if (hatalar.Count > 0)
            throw new LicenseConfigurationException("Lisans yapılandırması eksik: " + string.Join(" ", hatalar));
    }

    /// <summary>Sunucu adresinden mutlak taban URL; sondaki '/' normalleştirilir.</summary>
    public Uri TabanAdres() => new(ServerUrl.TrimEnd('/') + "/", UriKind.Absolute);

    /// <summary>kid'e göre PEM; iptalli ya da bilinmeyen kid için <see langword="null"/>.</summary>
    public string? PublicKeyByKid(string kid)
    {
        if (KidIptalliMi(kid))
            return null;
        foreach (var k in PublicKeys)
            if (string.Equals(k.Kid, kid, StringComparison.Ordinal)) return k.Pem;
        return null;
    }

    /// <summary>Lisans önbelleği dosyasının yolu.</summary>
    public string CacheYolu() => Yol(CacheFile, "lisans.onbellek");

    /// <summary>İptal listesi dosyasının yolu.</summary>
    public string IptalYolu() => Yol(RevokedFile, "iptaller.dat");

    /// <summary>Çevrimdışı lisans dosyasının yolu.</summary>
    public string CevrimdisiYolu() => Yol(OfflineLicenseFile, "cevrimdisi.obtaza");

    /// <summary>Kurulum kimliği dosyasının yolu.</summary>
    public string KimlikYolu() => Yol(InstallationFile, "kurulum.kimlik");

    private string Yol(string? ayar, string ad) =>
        string.IsNullOrWhiteSpace(ayar) ? Path.Combine(LisansDurumu.Klasor(ProductCode), ad) : ayar;

    /// <summary>İptalli kid'ler.</summary>
    public IReadOnlyList<string> IptalliKidler()
    {
        lock (_iptalKilidi)
            return _iptalliKidler.ToArray();
    }

    /// <summary>İptalli kid'leri ekler; en az biri yeniyse <see langword="true"/>.</summary>
    public bool KidIptalEt(IEnumerable<string> kids) => Ekle(_iptalliKidler, kids);

    /// <summary>Verilen kid iptalli mi.</summary>
    public bool KidIptalliMi(string kid)
    {
        if (string.IsNullOrEmpty(kid)) return false;
        lock (_iptalKilidi)
            return _iptalliKidler.Contains(kid);
    }

    /// <summary>İptalli çevrimdışı dosya anahtarları.</summary>
    public IReadOnlyList<string> IptalliDosyalar()
    {
        lock (_iptalKilidi)
            return _iptalliDosyalar.ToArray();
    }

    /// <summary>İptalli çevrimdışı dosya anahtarlarını ekler; en az biri yeniyse <see langword="true"/>.</summary>
    public bool DosyaIptalEt(IEnumerable<string> anahtarlar) => Ekle(_iptalliDosyalar, anahtarlar);

    /// <summary>Çevrimdışı dosya anahtarı iptalli mi.</summary>
    public bool DosyaIptalliMi(string anahtar)
    {
        if (string.IsNullOrEmpty(anahtar)) return false;
        lock (_iptalKilidi)
            return _iptalliDosyalar.Contains(anahtar);
    }

    private bool Ekle(HashSet<string> kume, IEnumerable<string> adlar)
    {
        ArgumentNullException.ThrowIfNull(adlar);
        var degisti = false;
        lock (_iptalKilidi)
        {
            foreach (var ad in adlar)
                if (!string.IsNullOrWhiteSpace(ad)) degisti |= kume.Add(ad);
        }
        return degisti;
    }

    private readonly object _iptalKilidi = new();
    private readonly HashSet<string> _iptalliKidler = new(StringComparer.Ordinal);
    private readonly HashSet<string> _iptalliDosyalar = new(StringComparer.Ordinal);

    /// <summary>Yerel kültürden bağımsız sayı metni.</summary>
    internal static string Sayi(int n) => n.ToString(CultureInfo.InvariantCulture);
}
