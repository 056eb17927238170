using System.Reflection;

namespace Erp.Ajan;

/// <summary>Ajanı açan ERP ürününün kimliği ve yolları — kütüphane buna göre servis adı, dizinler verir. POCO; DI'ye tekil örnek olarak eklenir. Doğrulama <see cref="Hatalar"/> ile.</summary>
public sealed class AjanSecenekleri
{
    /// <summary>Ürün kodu — varsayılan veri/güncelleyici klasörlerinde, anahtar uygulama adında ve günlük dosya adında kullanılır.</summary>
    public string UrunKodu { get; set; } = "";

    /// <summary>Görünen ad (boş olamaz).</summary>
    public string UrunAdi { get; set; } = "";

    /// <summary>Windows Hizmet adı — konvansiyon: <c>"ERP "</c> öneki (boşluk dahil). Örn. "ERP Ajan".</summary>
    public string ServisAdi { get; set; } = "";

    /// <summary>Şema tablo öneki — Ajan'ın kendi tabloları bu önekle ayrışır (ASCII harf/rakam/alt çizgi).</summary>
    public string TabloOneki { get; set; } = "";

    /// <summary>Kalıcı veri kök dizini. Boşsa <c>%ProgramData%\ERP\{UrunKodu}</c> kullanılır.</summary>
    public string? VeriKlasoru { get; set; }

    /// <summary>Çalışma arşivi saklama süresi (gün); varsayılan 400.</summary>
    public int ArsivSaklamaGun { get; set; } = 400;

    /// <summary>Sürüm dizesi (görüntüleme/takip). Boşsa <see cref="SurumMetni"/> giriş derlemesinden türetir.</summary>
    public string? Surum { get; set; }

    public string? EpostaModulu { get; set; }

    /// <summary>Güncelleyici klasörü. Boşsa <c>{CommonAppData}\ErpUpdate\{UrunKodu}</c> varsayılanı.</summary>
    public string? GuncelleyiciKlasoru { get; set; }

    /// <summary>Açıksa güncelleyici ayar başlatıcısı barındırılan hizmet olarak eklenir (varsayılan açık).</summary>
    public bool OtomatikGuncelleyici { get; set; } = true;

    /// <summary>Güncelleyicinin tazeleme aralığı (varsayılan 6 saat).</summary>
    public TimeSpan GuncelleyiciTazelemeAraligi { get; set; } = TimeSpan.FromHours(6);

    /// <summary>Varsayılan açık.</summary>
    public bool GuncelleyiciLisansYollari { get; set; } = true;

    /// <summary><c>VeriKlasoru</c> ya da boşsa <c>%ProgramData%\ERP\{UrunKodu}</c>.</summary>
    public string VeriKlasoruYolu() =>
        VeriKlasoru is { Length: > 0 } k ? k
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ERP", UrunKodu);

    /// <summary><c>GuncelleyiciKlasoru</c> ya da boşsa <c>%ProgramData%\ErpUpdate\{UrunKodu}</c>.</summary>
    public string GuncelleyiciKlasoruYolu() =>
        GuncelleyiciKlasoru is { Length: > 0 } k ? k
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ErpUpdate", UrunKodu);

    /// <summary><c>Surum</c>; yoksa giriş derlemesinin <c>AssemblyInformationalVersion</c>'ı (<c>+</c> öncesi); o da yoksa "0.0.0".</summary>
    public string SurumMetni()
    {
        string? v = Surum ?? Assembly.GetEntryAssembly()
            ?.GetCustomAttributes<AssemblyInformationalVersionAttribute>().FirstOrDefault()
            ?.InformationalVersion.Split('+')[0];
        return v
            ?? "0.0.0";
    }

    /// <summary>Doğrulama — hata iletilerinin listesi; boşsa geçerli. <c>AjanServisKaydi.AddErpAjan</c> hata varsa istisna fırlatır.</summary>
    public IReadOnlyList<string> Hatalar()
    {
        List<string> b = [];
        if (string.IsNullOrWhiteSpace(UrunKodu)) b.Add("UrunKodu boş.");
        if (string.IsNullOrWhiteSpace(UrunAdi)) b.Add("UrunAdi boş.");
        if (!ServisAdi.StartsWith("ERP ", StringComparison.Ordinal)) b.Add("ServisAdi 'ERP ' (boşluklu) önekiyle başlamalı.");
        if (string.IsNullOrEmpty(TabloOneki) || !TabloOneki.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')) b.Add("TabloOneki yalnız ASCII harf/rakam/alt çizgi olmalı.");
        return b;
    }
}
