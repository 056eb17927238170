using System.Reflection;

namespace Calsalor.Blazor.Auth;

/// <summary>
/// Giriş, şifre sıfırlama ve şifre değiştirme sayfalarının yapılandırması.
/// </summary>
public sealed class CalsalorKimlikSecenekleri
{
    /// <summary>
    /// Demo hesabı adları — istemcinin de biliyor olması gereken <i>sabit</i> adlar.
    /// </summary>
    public const string DemoYonetici = "demo-admin";
    /// <summary>
    /// These names are also matched by DemoHesabiMi and used for the default demo rows, so changing
    /// them changes which accounts count as demo.
    /// </summary>
    public const string DemoKullanici = "demo-user";

    /// <summary>Tarayıcı sekmesi ve kart başlığındaki uygulama adı.</summary>
    public string UygulamaAdi { get; set; } = "Uygulama";

    /// <summary>
    /// Kartın İngilizce adı — bkz. <see cref="YerelUygulamaAdi"/>.
    /// </summary>
    public string? UygulamaAdiEn { get; set; }

    /// <summary>
    /// Uygulama adının etkin dile göre hâli; İngilizce ad boşsa <see cref="UygulamaAdi"/>.
    /// </summary>
    public string YerelUygulamaAdi =>
        CalsalorKimlikMetinleri.Ingilizce && !string.IsNullOrWhiteSpace(UygulamaAdiEn)
            ? UygulamaAdiEn!
            : UygulamaAdi;

    /// <summary>
    /// Künyenin sürüm bilgisini okuduğu derleme — verilmezse giriş derlemesi kullanılır.
    /// </summary>
    public System.Reflection.Assembly? SurumDerlemesi { get; set; }

    /// <summary>
    /// Giriş kartının "Başka bir kimlik sağlayıcı" bağlantıları.
    /// </summary>
    public List<CalsalorKimlikBaglantisi> Baglantilar { get; set; } = [];

    /// <summary>
    /// Dil değiştirme URL şablonu — <c>{kultur}</c> = dil, <c>{donus}</c> = dönülecek sayfa.
    /// </summary>
    public string? DilDegistirUrl { get; set; }

    /// <summary>
    /// Şablondan dil bağlantısını üretir; şablon yoksa <c>null</c>.
    /// </summary>
    public string? DilBaglantisi(string kultur, string donus) =>
        string.IsNullOrWhiteSpace(DilDegistirUrl) ? null :
            DilDegistirUrl!.Replace("{kultur}", Uri.EscapeDataString(kultur), StringComparison.Ordinal)
                          .Replace("{donus}", Uri.EscapeDataString(donus), StringComparison.Ordinal);

    /// <summary>Kartın alt başlığı.</summary>
    public string? AltBaslik { get; set; }

    /// <summary>
    /// <see cref="AltBaslik"/>'in İngilizce hâli.
    /// </summary>
    public string? AltBaslikEn { get; set; }

    /// <summary>
    /// Giriş kartındaki açıklama cümlesi — <c>null</c> ⇒ varsayılan metin. İngilizce hâli
    /// <see cref="GirisAciklamasiEn"/>.
    /// </summary>
    public string? GirisAciklamasi { get; set; }

    /// <summary>
    /// <see cref="GirisAciklamasi"/>'in İngilizce hâli.
    /// </summary>
    public string? GirisAciklamasiEn { get; set; }

    /// <summary>
    /// <see cref="AltBaslik"/>'in <i>yerele göre</i> hâli.
    /// </summary>
    public string? YerelAltBaslik => CalsalorKimlikMetinleri.Ingilizce ? AltBaslikEn ?? AltBaslik : AltBaslik;

    /// <summary>
    /// Açıklama cümlesinin <i>yerele göre</i> hâli — bkz. <see cref="GirisAciklamasi"/>.
    /// </summary>
    public string? YerelGirisAciklamasi => (CalsalorKimlikMetinleri.Ingilizce ? GirisAciklamasiEn
                                                                         : GirisAciklamasi) ?? CalsalorKimlikMetinleri.Al("GirisAciklama");

    /// <summary>"Hesabın yok mu?" bağlantısı — <c>null</c> ⇒ gösterilmez.</summary>
    public string? KayitUrl { get; set; }

    /// <summary><see cref="KayitUrl"/> yalnız yerel bir yolsa (<c>/</c> ile başlar, <c>//</c> ya da <c>/\</c> değil); değilse <c>null</c>.</summary>
    public string? GuvenliKayitUrl
    {
        get
        {
            // The property is read once into a local so that both checks look at the same value.
            var k = KayitUrl;
            // Accepts only a path of at least two characters starting with "/"; "//host" and
            // "/\host" are refused because browsers treat them as links to another host. A lone
            // "/" also yields null, so no link is shown.
            return k is null || k.Length <= 1 || k[0] != '/' || k[1] == '/' || k[1] == '\\' ? null : k;
        }
    }

    /// <summary>
    /// Erişim-yok ekranının yolu.
    /// </summary>
    public string? ErisimYokYolu { get; set; }

    /// <summary><see cref="ErisimYokYolu"/> yerel bir yolsa o; değilse varsayılan erişim-yok sayfası.</summary>
    public string? ErisimYokHedefi => ErisimYokYolu is { Length: > 1 } h && h[0] == '/' && h[1] != '/' && h[1] != '\\'
        ? h : "/giris/erisim-yok";

    /// <summary>
    /// Giriş kartının ve şifre sayfalarının logosu.
    /// </summary>
    public string? LogoUrl { get; set; }

    /// <summary>
    /// Kartın üstündeki tema düğmesini göster.
    /// </summary>
    public bool TemaDugmesi { get; set; }


    /// <summary>
    /// Hangi rol adları sunulsun <b>ve sırası</b>.
    /// </summary>
    public List<string>? Roller { get; set; }

    /// <summary>
    /// Defaults to the shared administrator role name, which is also the default entry in
    /// DemoYoneticiRolleri.
    /// </summary>
    public string YoneticiRolu { get; set; } = CalsalorKimlikMetinleri.YONETICI;

    /// <summary>Bu kadar üst üste yanlışta hesap kilitlenir.</summary>
    public int KilitEsigi { get; set; } = CalsalorKimlikMetinleri.KILIT_ESIGI;

    /// <summary>
    /// Applies once KilitEsigi consecutive failures are reached.
    /// </summary>
    public TimeSpan KilitSuresi { get; set; } = CalsalorKimlikMetinleri.KILIT_SURESI;

    /// <summary>
    /// Lifetime of a password-reset token.
    /// </summary>
    public TimeSpan SifirlamaJetonuOmru { get; set; } = CalsalorKimlikMetinleri.SIFIRLAMA_JETONU;

    /// <summary>Hesap başına <see cref="SifirlamaIstekPenceresi"/> içinde en fazla bu kadar sıfırlama isteği.</summary>
    public int SifirlamaIstekSiniri { get; set; } = CalsalorKimlikMetinleri.SIFIRLAMA_HIZ_SAYISI;
    /// <summary>
    /// SifirlamaIstekSiniri is counted within this window.
    /// </summary>
    public TimeSpan SifirlamaIstekPenceresi { get; set; } = CalsalorKimlikMetinleri.SIFIRLAMA_HIZ_PENCERESI;

    /// <summary>
    /// Minimum password length when a new password is set.
    /// </summary>
    public int ParolaEnAzUzunluk { get; set; } = CalsalorKimlikMetinleri.MIN_PAROLA_UZUNLUK;

    public string? GenelAdres { get; set; }

    /// <summary>
    /// Demo accounts are on by default, so this must be set to false explicitly to turn them off.
    /// </summary>
    public bool DemoAcik { get; set; } = true;

    /// <summary>
    /// Demo hesaplarının rolleri.
    /// </summary>
    public List<string> DemoYoneticiRolleri { get; set; } = [CalsalorKimlikMetinleri.YONETICI];
    /// <summary>
    /// The demo user gets no roles unless some are configured.
    /// </summary>
    public List<string> DemoKullaniciRolleri { get; set; } = [];

    /// <summary>
    /// Demo hesaplarının <i>ne için</i> olduğu.
    /// </summary>
    public List<CalsalorDemoAmaci>? DemoAmaclari { get; set; }

    /// <summary>
    /// Yalnız demo hesaplarına ait ve başlığı dolu satırlar; hiç yoksa iki demo hesabı için boş satırlar.
    /// </summary>
    internal IReadOnlyList<CalsalorDemoAmaci> YerelDemoAmaclari
    {
        get
        {
            // Entries for other account names or with a blank title are filtered out, so a list
            // made only of such entries falls back to the two untitled defaults below.
            var kume = DemoAmaclari?.Where(a => DemoHesabiMi(a.Hesap) && !string.IsNullOrWhiteSpace(a.Baslik)).ToList();
            return kume is { Count: > 0 } ? kume
                : [new(DemoYonetici, null), new(DemoKullanici, null)];
        }
    }

    /// <summary>İlk açılışta oluşturulan yönetici hesabı.</summary>
    public string YoneticiKullaniciAdi { get; set; } = "yonetici";
    /// <summary>
    /// Optional e-mail address for the initial administrator account.
    /// </summary>
    public string? YoneticiEposta { get; set; }

    /// <summary>
    /// İlk yönetici hesabının parolası.
    /// </summary>
    public string? IlkYoneticiParolasi { get; set; }

    /// <summary>
    /// Kart üzerindeki <b>künye</b> satırı.
    /// </summary>
    public string? Kunye { get; set; }

    /// <summary>
    /// Künye satırı — <see cref="Kunye"/> verilmemişse sürüm derlemesinden üretilir.
    /// </summary>
    internal string YerelKunye => string.IsNullOrWhiteSpace(Kunye)
        ? KunyeUret(SurumDerlemesi ?? System.Reflection.Assembly.GetEntryAssembly(), YerelUygulamaAdi)
        : Kunye!;

    /// <summary>
    /// Builds "product · vVersion · date" from assembly attributes.
    /// </summary>
    internal static string? KunyeUret(System.Reflection.Assembly? asm, string urun)
    {
        // Without an assembly the line is just the product name; GetEntryAssembly can return null,
        // for example when called from unmanaged code.
        if (asm is null) return urun;
        // Ürün · vSürüm · yayın tarihi
        var surum = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
                    ?? asm.GetName().Version?.ToString(3);
        // "+" sonrası (derleme metadatası) atılır.
        if (surum is not null && surum.IndexOf('+') is var i and >= 0) surum = surum[..i];
        // Takes the first AssemblyMetadata entry keyed "YayinTarihi", matched case-sensitively; if
        // there is none, the date part is simply left out.
        var zaman = asm.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
                       .FirstOrDefault(m => m.Key == "YayinTarihi")?.Value;
        // Empty or missing parts are dropped with their separator: product "App", version
        // "1.2.0+abc" and no date give "App · v1.2.0".
        return string.Join(" · ", new[] { urun, surum is null ? null : "v" + surum, zaman }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>
    /// Names are compared ignoring case, so "Demo-Admin" counts as a demo account too.
    /// </summary>
    public static bool DemoHesabiMi(string ad) =>
        string.Equals(ad, DemoYonetici, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(ad, DemoKullanici, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Demo hesabının ne için olduğu — başlık + açıklama, dilli çift.</summary>
public sealed record CalsalorDemoAmaci(string Hesap, string? Baslik, string? BaslikEn = null,
    string? Aciklama = null, string? AciklamaEn = null)
{
    internal string? YerelBaslik => CalsalorKimlikMetinleri.Ingilizce ? BaslikEn ?? Baslik : Baslik;
    internal string? YerelAciklama => CalsalorKimlikMetinleri.Ingilizce ? AciklamaEn ?? Aciklama : Aciklama;
}
