using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BorcTakip.App.Altyapi;
using BorcTakip.Core.Calisma;
using BorcTakip.Core.Tanimlar;
using BorcTakip.Tests.Ortak;
using Calsalor.Blazor.Auth;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Sunucular;
using Xunit;

namespace BorcTakip.Tests.BorcTakipApp;

/// <summary>Uygulama (017) test sunucusunda, SQL stand-in'i üzerinde: açılış, kurulum, giriş, sayfalar, uçlar.</summary>
public sealed class UygulamaTestleri : IClassFixture<SqlSunucuFixture>, IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own folder; Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _veri = Path.Combine(Path.GetTempPath(), "borctakip-" + Guid.NewGuid().ToString("N"));
    private readonly WebApplicationFactory<KapamaPaneli> _app;
    /// <summary>
    /// The same value is configured as ErpOnay:WebhookSirri and used by Olay as the HMAC key, so
    /// the two must stay equal or signed events stop being accepted.
    /// </summary>
    private const string Sir = "deneme-webhook-sirri";
    /// <summary>
    /// Chosen once at construction so the same address is both the app's WApi:BaseUrl and where the
    /// password-reset test starts its messaging server.
    /// </summary>
    private readonly string _wapi = $"http://127.0.0.1:{Ag.BosPort()}";

    public UygulamaTestleri(SqlSunucuFixture sql)
    {
        // Each test instance asks the shared fixture for a new database, so runs and users never
        // leak between tests.
        var baglanti = sql.YeniVeritabani("Uygulama");
        // The data folder is passed relative to the current directory, the same form appsettings
        // uses, so the app's own path resolution is exercised; the licensing URL has no server
        // behind it, which is why /healthz reports the licence as not valid.
        _app = new WebApplicationFactory<KapamaPaneli>().WithWebHostBuilder(b => b
            .UseSetting("ConnectionStrings:Ajan", baglanti)
            .UseSetting("Ajan:VeriKlasoru", Path.GetRelativePath(Directory.GetCurrentDirectory(), _veri)) // appsettings'teki gibi göreli
            .UseSetting("ErpLicensing:ServerUrl", "http://127.0.0.1:9")
            .UseSetting("ErpOnay:WebhookSirri", Sir)
            .UseSetting("WApi:BaseUrl", _wapi).UseSetting("WApi:ApiKey", "wapi-anahtari")
            .UseSetting("WApi:SessionId", "3f2b8c1e-6d4a-4e9b-9a7c-2d5e8f1a0b34"));
    }

    [Fact]
    public async Task Acilis_kurulum_ve_saglik()
    {
        // Redirects are not followed, so tests can assert the Location header of each redirect
        // directly.
        var http = _app.CreateClient(new() { AllowAutoRedirect = false });
        var saglik = await http.GetStringAsync("/healthz");
        Assert.Contains("\"durum\":\"ok\"", saglik);
        Assert.Contains("\"gecerli\":false", saglik);

        // Kurulum bitmeden menüde yalnız kurulum var; sihirbaz oturumsuz açılır.
        var kurulum = WebUtility.HtmlDecode(await http.GetStringAsync("/kurulum"));
        Assert.Contains("İlk kurulum", kurulum);
        Assert.DoesNotContain("href=\"tanimlar\"", kurulum);
        // With no session, the root page sends the browser to sign-in even before setup is
        // finished.
        Assert.Equal("/giris", (await http.GetAsync("/")).Headers.Location!.AbsolutePath);
        // İmzasız onay olayı reddedilir.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsync("/api/onay/webhook", new StringContent("{}"))).StatusCode);
    }

    [Fact]
    public async Task Giris_sayfalar_ve_cikis()
    {
        // Setup is completed through services instead of the wizard, so the admin account exists
        // before the sign-in form is posted.
        await KurAsync();
        var http = _app.CreateClient(new() { AllowAutoRedirect = false });
        // One token serves both sign-in posts; the factory client keeps cookies, including the
        // antiforgery cookie, between requests.
        var jeton = Jeton(await http.GetStringAsync("/giris"));
        var yanlis = await Gonder(http, "/giris", ("username", "admin"), ("password", "yanlis"), ("__RequestVerificationToken", jeton));
        // A wrong password does not sign in: the response redirects back with the error code in
        // the query string.
        Assert.Contains("h=GecersizBilgi", yanlis.Headers.Location!.OriginalString);
        var giris = await Gonder(http, "/giris", ("username", "admin"), ("password", "Parola-12345"), ("__RequestVerificationToken", jeton));
        Assert.Equal("/", giris.Headers.Location!.OriginalString);

        // The session cookie from the successful sign-in authorizes every page; each must answer
        // 200, show its heading and not render the generic error text.
        foreach (var (yol, metin) in new[]
        {
            ("/", "Onay bekleyen"), ("/tanimlar", "Kapama tanımları"), ("/calismalar", "Kapama çalışmaları"),
            ("/onaylar", "Onay bekleyenler"), ("/gecmis", "Çalışma geçmişi"), ("/ayarlar", "Logo bağlantısı"),
            ("/kullanicilar", "Kullanıcılar"), ("/hesap/iki-adim", "İki adımlı doğrulama"), ("/yenilikler", "Bu sürümde"),
        })
        {
            var yanit = await http.GetAsync(yol);
            var govde = WebUtility.HtmlDecode(await yanit.Content.ReadAsStringAsync());
            // The path is included in the message so a failure names the page that broke.
            Assert.True(yanit.StatusCode == HttpStatusCode.OK, yol + ": " + yanit.StatusCode);
            Assert.Contains(metin, govde);
            Assert.DoesNotContain("Bir şeyler ters gitti", govde);
        }
        // Müşteri paketi: yalnız veri klasöründeki sürüm indirilir.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/dl/borctakip/1.2.3")).StatusCode);
        // Packages are served only from a paketler folder under the data folder, with the version
        // from the URL in the file name; writing that file turns the earlier 404 into the file's
        // content.
        var klasor = Directory.CreateDirectory(Path.Combine(_veri, "paketler")).FullName;
        await File.WriteAllTextAsync(Path.Combine(klasor, "BorcTakipKurulum-1.2.3.exe"), "paket");
        Assert.Equal("paket", await http.GetStringAsync("/dl/borctakip/1.2.3"));

        // Sign-out posts a token read after sign-in, because ASP.NET Core antiforgery tokens are
        // tied to the user they were issued for.
        var cikis = await Gonder(http, "/cikis", ("__RequestVerificationToken", Jeton(await http.GetStringAsync("/giris"))));
        Assert.Equal(HttpStatusCode.Redirect, cikis.StatusCode);
        // Once signed out, a protected page redirects to sign-in again, which shows the session
        // cookie was removed.
        Assert.Equal("/giris", (await http.GetAsync("/tanimlar")).Headers.Location!.AbsolutePath);
    }

    [Fact]
    public async Task Dil_secimi_cereze_yazilir_ve_yalniz_yerel_adrese_doner()
    {
        var http = _app.CreateClient(new() { AllowAutoRedirect = false });
        // The redirect value decodes to a local path with a query string; it is kept as given, and
        // the culture cookie is written URL-encoded in the c=…|uic=… format.
        var yanit = await http.GetAsync("/set-culture?culture=en-US&redirect=%2Fgiris%3Fx%3D1");
        Assert.Equal("/giris?x=1", yanit.Headers.Location!.OriginalString);
        Assert.Contains(yanit.Headers.GetValues("Set-Cookie"), c => c.StartsWith(".AspNetCore.Culture=c%3Den-US"));
        // The client sends the stored cookie back, so the sign-in page now renders in English.
        Assert.Contains("Sign in", await http.GetStringAsync("/giris"));

        // An unsupported culture and an absolute external URL are sent together; the response
        // falls back to the root path and sets no cookie at all.
        var dis = await http.GetAsync("/set-culture?culture=xx-XX&redirect=https%3A%2F%2Fornek.test%2F");
        Assert.Equal("/", dis.Headers.Location!.OriginalString);
        Assert.False(dis.Headers.Contains("Set-Cookie"));
    }

    [Fact]
    public async Task Ayarlar_EN_secilince_uc_kaynagin_Ingilizce_metnini_TR_secilince_Turkcesini_gosterir()
    {
        await KurAsync();
        var http = _app.CreateClient(new() { AllowAutoRedirect = false });
        // The sign-in result is not checked here; the following settings pages only render if the
        // session cookie was issued.
        await Gonder(http, "/giris", ("username", "admin"), ("password", "Parola-12345"), ("__RequestVerificationToken", Jeton(await http.GetStringAsync("/giris"))));

        // 017 AppStrings, 011 AjanMetinleri (lisans kartı), 005 LisansStrings (çevrimdışı lisans bölümü).
        await http.GetAsync("/set-culture?culture=en-US&redirect=%2F");
        var en = WebUtility.HtmlDecode(await http.GetStringAsync("/ayarlar"));
        Assert.Contains("Logo connection, scheduled jobs, e-mail, approval and licence.", en);
        Assert.Contains("Without a licence, previews and reports work", en);
        Assert.Contains("Download request file", en);
        // Switching back to Turkish shows that all three sources follow the cookie on each request
        // rather than keeping the first culture.
        await http.GetAsync("/set-culture?culture=tr-TR&redirect=%2F");
        var tr = WebUtility.HtmlDecode(await http.GetStringAsync("/ayarlar"));
        Assert.Contains("Logo bağlantısı, zamanlanmış işler, e-posta, onay ve lisans.", tr);
        Assert.Contains("Lisans olmadan önizleme ve raporlar çalışır", tr);
        Assert.Contains("İstek dosyasını indir", tr);
    }

    [Fact]
    public async Task Dis_onay_reddi_webhooktan_surecin_calismasina_islenir()
    {
        // This client follows redirects, since only webhook status codes matter here.
        var http = _app.CreateClient();
        var depo = _app.Services.GetRequiredService<IKapamaCalismaDeposu>();
        // The run is saved directly in the repository, waiting for approval and linked to external
        // process 7; incoming events are matched against that process id.
        var c = new KapamaCalismasi
        {
            Id = Guid.NewGuid(), TanimId = Guid.NewGuid(), TanimAdi = "Dış onaylı", Firma = 901, Donem = 1,
            Kip = UygulamaKipi.OnayBekle, Durum = CalismaDurumu.OnayBekliyor, Olusturma = DateTimeOffset.Now, LogoSurecId = 7,
        };
        await depo.KaydetAsync(c, null);

        // Başka sürecin olayı çalışmaya dokunmaz; eşleşen süreçten gelen red işlenir.
        Assert.True((await Olay(http, 8, c.Id, "reddedildi")).IsSuccessStatusCode);
        Assert.Equal(CalismaDurumu.OnayBekliyor, (await depo.GetirAsync(c.Id))!.Durum);
        Assert.True((await Olay(http, 7, c.Id, "reddedildi")).IsSuccessStatusCode);
        var sonra = (await depo.GetirAsync(c.Id))!;
        Assert.Equal(CalismaDurumu.Reddedildi, sonra.Durum);
        // The approver is stored as the source prefix plus the event's last actor, and the note
        // takes the event's last comment.
        Assert.Equal("LogoSurec: Ayşe", sonra.Onaylayan);
        Assert.Contains("tutar yanlış", sonra.Not);
    }

    [Fact]
    public async Task Sifremi_unuttum_WhatsApp_baglantisi_mesaj_api_stand_inine_gider()
    {
        var dosya = Path.Combine(_veri, "wapi.jsonl");
        // The messaging server listens on the address the app was configured with and appends each
        // message as a JSON line in the data folder; its key equals the app's WApi:ApiKey, so the
        // request is accepted.
        await using var wapi = await Ag.SunucuBaslatAsync(_wapi, new() { ["WApi:Dosya"] = dosya, ["WApi:ApiKey"] = "wapi-anahtari" }, a => a.MapWApi());
        await KurAsync();
        // The phone is stored with spaces and a leading zero, and the test expects it at the API
        // as digits only, with the leading zero replaced by the 90 prefix.
        await _app.Services.GetRequiredService<ICalsalorKullaniciDeposu>().KaydetAsync(new CalsalorKullanici
        {
            KullaniciAdi = "ayse", AdSoyad = "Ayşe", Telefon = "0532 123 45 67",
            ParolaOzeti = CalsalorKimlikServisi.ParolaOzetle("Parola-12345"), Roller = ["Operator"], ParolaDegismeli = false,
        });

        var http = _app.CreateClient(new() { AllowAutoRedirect = false });
        var sayfa = await http.GetStringAsync("/sifremi-unuttum");
        // The forgotten-password form must offer the messaging channel as a choice.
        Assert.Contains("value=\"whatsapp\"", sayfa);
        var yanit = await Gonder(http, "/sifremi-unuttum", ("identity", "ayse"), ("kanal", "whatsapp"), ("__RequestVerificationToken", Jeton(sayfa)));
        Assert.Contains("c=whatsapp", yanit.Headers.Location!.OriginalString);
        // Sending is not finished when the redirect comes back; awaiting the service's SonGonderim
        // task makes sure the line is written before the file is read.
        await _app.Services.GetRequiredService<CalsalorKimlikServisi>().SonGonderim;
        // Single also asserts that exactly one message was sent.
        var mesaj = JsonDocument.Parse(File.ReadAllLines(dosya).Single()).RootElement;
        Assert.Equal("905321234567", mesaj.GetProperty("to").GetString());
        // Bağlantı isteğin Host başlığından (localhost) değil, uygulamanın dinlediği adresten (Urls) kurulur.
        Assert.Contains("http://127.0.0.1:5000/sifre-sifirla?t=", mesaj.GetProperty("body").GetString());
    }

    /// <summary>
    /// Builds an approval event for process surec and run kayit, then signs it. The signature is
    /// the uppercase hex HMAC-SHA256, keyed with Sir, over the Unix-seconds timestamp, a dot and
    /// the exact JSON body, and the timestamp goes in its own header. Because the body bytes are
    /// part of the signature, the same govde string is both hashed and sent.
    /// </summary>
    private static Task<HttpResponseMessage> Olay(HttpClient http, int surec, Guid kayit, string olay)
    {
        var govde = JsonSerializer.Serialize(new { olay, surecId = surec, disKayitNo = kayit.ToString(), durum = olay, sonIslemYapan = "Ayşe", sonYorum = "tutar yanlış" });
        var zaman = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        var istek = new HttpRequestMessage(HttpMethod.Post, "/api/onay/webhook") { Content = new StringContent(govde, Encoding.UTF8, "application/json") };
        istek.Headers.Add("X-Erp-Onay-Zaman", zaman);
        istek.Headers.Add("X-Erp-Onay-Imza", Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Sir), Encoding.UTF8.GetBytes(zaman + "." + govde))));
        return http.SendAsync(istek);
    }

    /// <summary>Sihirbazın yaptığı gibi: yönetici hesabı ve kurulumun tamamlanması.</summary>
    private async Task KurAsync()
    {
        // Creating a client starts the test host, so the services resolved below belong to the
        // running application.
        _app.CreateClient();
        var sp = _app.Services;
        await sp.GetRequiredService<ICalsalorKullaniciDeposu>().KaydetAsync(new CalsalorKullanici
        {
            KullaniciAdi = "admin", AdSoyad = "Yönetici", ParolaOzeti = CalsalorKimlikServisi.ParolaOzetle("Parola-12345"),
            Roller = ["Admin"], ParolaDegismeli = false,
        });
        // Marks setup as done, so the app stops treating requests as a first run.
        await sp.GetRequiredService<KurulumDurumu>().TamamlaAsync();
    }

    /// <summary>
    /// Returns the value of the first hidden antiforgery field in the page, or an empty string when
    /// the page has none, because a failed match's group value is empty.
    /// </summary>
    private static string Jeton(string sayfa) =>
        Regex.Match(sayfa, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;

    /// <summary>
    /// Posts the pairs as a form-urlencoded body in the given order.
    /// </summary>
    private static Task<HttpResponseMessage> Gonder(HttpClient http, string yol, params (string, string)[] alanlar) =>
        http.PostAsync(yol, new FormUrlEncodedContent(alanlar.Select(a => new KeyValuePair<string, string>(a.Item1, a.Item2))));

    public void Dispose()
    {
        _app.Dispose();
        // Deletion errors are ignored so a file still held open cannot fail the test after it has
        // passed.
        try { Directory.Delete(_veri, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
