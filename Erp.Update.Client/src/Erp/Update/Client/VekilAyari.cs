using System.Net;

namespace Erp.Update.Client;

/// <summary>
/// Giden HTTP/HTTPS çağrıları için kurumsal vekil (proxy) ayarı. <see cref="Adres"/> boşsa
/// sistemin vekil ayarı kullanılır.
/// </summary>
public sealed class VekilAyari
{
    /// <summary>Vekil adresi (ör. <c>http://vekil:8080</c>); boşsa sistem ayarı.</summary>
    public string? Adres { get; set; }

    /// <summary>Vekil kimlik doğrulaması istiyorsa kullanıcı adı.</summary>
    public string? KullaniciAdi { get; set; }

    public string? Sifre { get; set; }

    /// <summary>Günlük için tek satırlık özet; parola yazılmaz.</summary>
    public string Ozet => string.IsNullOrWhiteSpace(Adres)
        ? "doğrudan (sistem vekil ayarı)"
        : $"vekil {Adres.Trim()}" + (string.IsNullOrWhiteSpace(KullaniciAdi) ? "" : $" (kullanıcı {KullaniciAdi.Trim()})");

    /// <summary>Ayar hataları; adlar <c>Vekil:</c> önekiyle döner.</summary>
    public IReadOnlyList<string> Hatalar()
    {
        var hatalar = new List<string>();
        if (!string.IsNullOrWhiteSpace(Adres)
            && (!Uri.TryCreate(Adres.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")))
            hatalar.Add("Vekil:Adres geçerli bir http/https adresi değil: " + Adres);
        if (!string.IsNullOrWhiteSpace(KullaniciAdi) && string.IsNullOrWhiteSpace(Adres))
            hatalar.Add("Vekil:KullaniciAdi verildi ama Vekil:Adres boş.");
        return hatalar;
    }

    /// <summary>Sunucu çağrıları için birincil işleyici: ayardaki vekil, yoksa sistem ayarı.</summary>
    public static HttpMessageHandler Handler(VekilAyari? ayar)
    {
        var isleyici = new SocketsHttpHandler();
        if (ayar is null || string.IsNullOrWhiteSpace(ayar.Adres)) return isleyici;
        var vekil = new WebProxy(ayar.Adres.Trim()) { BypassProxyOnLocal = true };
        if (!string.IsNullOrWhiteSpace(ayar.KullaniciAdi))
            vekil.Credentials = new NetworkCredential(ayar.KullaniciAdi.Trim(), ayar.Sifre ?? "");
        isleyici.Proxy = vekil;
        isleyici.UseProxy = true;
        return isleyici;
    }

    /// <summary>Yerel sağlık yoklaması için vekilsiz işleyici.</summary>
    public static HttpMessageHandler YerelHandler() => new SocketsHttpHandler { UseProxy = false };
}
