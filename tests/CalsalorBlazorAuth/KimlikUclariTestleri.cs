/*
 * Drives the identity endpoints and login pages end to end over an in-memory test server, and
 * checks how the app name and footer text are resolved when a brand service is registered. The
 * login-flow test builds a host with KimlikTestSunucusu.Kur and seeds one user through the
 * identity service. It then sends form posts through an HttpClient whose CerezKabi handler carries
 * cookies between calls, so the auth and antiforgery cookies persist across steps. Before each
 * post, JetonAsync scrapes a fresh antiforgery token from a page, because the token must match the
 * cookie issued with that page. KimlikKoku is the root component that renders the routed pages.
 */
using System.Net;
using System.Text.RegularExpressions;
using Calsalor.Blazor;
using Calsalor.Blazor.Auth;
using Calsalor.Blazor.Auth.Components;
using Calsalor.Blazor.Auth.Sql;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using BorcTakip.Tests.Ortak;
using Xunit;

namespace BorcTakip.Tests.CalsalorBlazorAuth;

/// <summary>MapCalsalorKimlik uçları ve giriş sayfaları, ASP.NET test sunucusunda, kullanıcılar SQL stand-in'de.</summary>
public class KimlikUclariTestleri(SqlSunucuFixture sql) : IClassFixture<SqlSunucuFixture>
{
    [Fact]
    public async Task Giris_zorunlu_parola_degisimi_ve_cikis_antiforgery_jetonuyla()
    {
        // Each run gets a newly created database, so the seeded user cannot collide with other
        // tests sharing the fixture.
        await using var app = KimlikTestSunucusu.Kur(sql.YeniVeritabani("Uc"), "UC");
        await app.StartAsync();
        var servis = app.Services.GetRequiredService<CalsalorKimlikServisi>();
        // Seeds the user with an initial password; the later redirect to /sifre-degistir?zorunlu=1
        // shows the seeded account starts in the forced-change state.
        await servis.KaydetAsync(new CalsalorKullanici { KullaniciAdi = "ali", Roller = ["Kullanici"] }, true, "Ilk-Parola1", "test");
        // Wraps the test server handler so cookies set by a response are sent back on later
        // requests; without it every request would be anonymous and token checks would lose their
        // cookie.
        var cerez = new CerezKabi(app.GetTestServer().CreateHandler());
        using var http = new HttpClient(cerez) { BaseAddress = new Uri("http://localhost/") };

        string jeton = await JetonAsync(http, "giris");
        // Without the token the post is expected to bounce back to the login page with h=oturum
        // and the default returnUrl "/" encoded as %2F, not to authenticate.
        var jetonsuz = await PostAsync(http, "giris", ("username", "ali"), ("password", "Ilk-Parola1"));
        Assert.Equal("/giris?h=oturum&returnUrl=%2F", jetonsuz.Headers.Location!.OriginalString);
        var yanlis = await PostAsync(http, "giris", ("username", "ali"), ("password", "Yanlis-1"), ("__RequestVerificationToken", jeton));
        // StartsWith because the redirect echoes the username in u and may carry more query text
        // after it.
        Assert.StartsWith("/giris?h=GecersizBilgi&u=ali", yanlis.Headers.Location!.OriginalString);

        // Correct credentials with returnUrl /panel still land on the forced-change page instead
        // of /panel.
        var giris = await PostAsync(http, "giris", ("username", "ali"), ("password", "Ilk-Parola1"), ("returnUrl", "/panel"), ("__RequestVerificationToken", jeton));
        Assert.Equal("/sifre-degistir?zorunlu=1", giris.Headers.Location!.OriginalString);
        Assert.Equal("/sifre-degistir?zorunlu=1", (await http.GetAsync("panel")).Headers.Location!.OriginalString);   // zorlama ara katmanı

        jeton = await JetonAsync(http, "sifre-degistir?zorunlu=1");
        var degisti = await PostAsync(http, "sifre-degistir", ("currentPassword", "Ilk-Parola1"), ("newPassword", "Yeni-Parola2"), ("confirmPassword", "Yeni-Parola2"), ("__RequestVerificationToken", jeton));
        Assert.Equal("/giris?b=degisti", degisti.Headers.Location!.OriginalString);
        Assert.Equal(HttpStatusCode.Redirect, (await http.GetAsync("panel")).StatusCode);   // değişimden sonra oturum kapalı

        jeton = await JetonAsync(http, "giris");
        var ikinci = await PostAsync(http, "giris", ("username", "ali"), ("password", "Yeni-Parola2"), ("returnUrl", "/panel"), ("__RequestVerificationToken", jeton));
        Assert.Equal("/panel", ikinci.Headers.Location!.OriginalString);
        // The /panel endpoint returns the user's Name, so the body equals the seeded username.
        Assert.Equal("ali", await http.GetStringAsync("panel"));

        jeton = await JetonAsync(http, "sifre-degistir");   // çıkış düğmesi bu sayfada
        Assert.Equal("/giris?b=cikis", (await PostAsync(http, "cikis", ("__RequestVerificationToken", jeton))).Headers.Location!.OriginalString);
        // The challenge now comes from the framework's default cookie redirect: an absolute URL
        // with ReturnUrl, not the pages' own relative returnUrl form.
        Assert.StartsWith("http://localhost/giris?ReturnUrl=", (await http.GetAsync("panel")).Headers.Location!.OriginalString);
    }

    /// <summary>
    /// The app name comes from the registered brand context while the footer stays the value set in
    /// options.
    /// </summary>
    [Fact]
    public void Marka_urun_adini_verir_kunye_yerel_kalir()
    {
        var s = new CalsalorKimlikSecenekleri { UygulamaAdi = "BorcTakip", Kunye = "BorcTakip · v1.0.0" };
        var sp = new ServiceCollection().AddSingleton<ICalsalorMarkaBaglami, OrnekMarka>().BuildServiceProvider();
        // UrunAdi ignores its fallback, so a match proves the options' own app name was not used.
        Assert.Equal("Örnek Ürün", CalsalorKimlikMarkasi.UygulamaAdi(s, sp));
        Assert.Equal("BorcTakip · v1.0.0", CalsalorKimlikMarkasi.Kunye(s, sp));
    }

    private sealed class OrnekMarka : ICalsalorMarkaBaglami
    {
        public CalsalorMarka Aktif { get; } = new() { Kod = "ORNEK" };
        public string UrunAdi(string yedek) => "Örnek Ürün";
    }

    /// <summary>
    /// Reads the hidden input's value from the rendered form; if no match is found, Groups[1].Value
    /// is an empty string.
    /// </summary>
    private static async Task<string> JetonAsync(HttpClient http, string yol)
    {
        string sayfa = await http.GetStringAsync(yol);
        return Regex.Match(sayfa, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;
    }

    /// <summary>
    /// Sends the tuples as an urlencoded form in the given order.
    /// </summary>
    private static Task<HttpResponseMessage> PostAsync(HttpClient http, string yol, params (string, string)[] alanlar)
        => http.PostAsync(yol, new FormUrlEncodedContent(alanlar.Select(a => new KeyValuePair<string, string>(a.Item1, a.Item2))));

    /// <summary>Test istemcisinin çerez kabı.</summary>
    private sealed class CerezKabi(HttpMessageHandler ic) : DelegatingHandler(ic)
    {
        /// <summary>
        /// Cookies are stored per request URI, and every request in these tests targets localhost.
        /// </summary>
        private readonly CookieContainer _kap = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage istek, CancellationToken ct)
        {
            string baslik = _kap.GetCookieHeader(istek.RequestUri!);
            // GetCookieHeader returns an empty string when nothing matches, so the header is added
            // only when there is something to send.
            if (baslik.Length > 0) istek.Headers.Add("Cookie", baslik);
            var yanit = await base.SendAsync(istek, ct);
            if (yanit.Headers.TryGetValues("Set-Cookie", out var cerezler))
                foreach (string c in cerezler) _kap.SetCookies(istek.RequestUri!, c);
            return yanit;
        }
    }
}

/// <summary>019'un sayfaları ve uçlarıyla, 010'un SQL deposuyla kurulan küçük konak (017'nin yerine).</summary>
public static class KimlikTestSunucusu
{
    /// <summary>
    /// With testSunucusu false, UseTestServer is skipped, so the host uses its normal server; args
    /// are passed to the builder.
    /// </summary>
    public static WebApplication Kur(string baglanti, string onek, string[]? args = null, bool testSunucusu = true)
    {
        var b = WebApplication.CreateBuilder(args ?? []);
        if (testSunucusu) b.WebHost.UseTestServer();
        b.Services.AddRazorComponents();
        b.Services.AddCalsalorSqlKimlikDeposu(_ => baglanti, onek);
        // Demo mode is turned off and two roles are configured; the first comes from a constant.
        b.Services.AddCalsalorKimlik("calsalor-test", s => { s.Roller = [CalsalorKimlikMetinleri.YONETICI, "Kullanici"]; s.DemoAcik = false; s.UygulamaAdi = "BorcTakip"; });
        var app = b.Build();
        app.UseAuthentication();
        // Sits after UseAuthentication so the user is already populated, and before
        // UseAuthorization so the forced-change redirect wins over the authorization challenge.
        app.UseCalsalorParolaDegisimZorlamasi();
        app.UseAuthorization();
        // UseAntiforgery must come after the auth middleware and before endpoints so form posts
        // are validated.
        app.UseAntiforgery();
        app.MapCalsalorKimlik();
        // The extra assembly makes the library's routable pages into endpoints.
        app.MapRazorComponents<KimlikKoku>().AddAdditionalAssemblies(typeof(CalsalorGirisSayfasi).Assembly);
        // Requires an authenticated user, so anonymous calls receive the challenge redirect
        // checked above.
        app.MapGet("/panel", (HttpContext c) => c.User.Identity!.Name).RequireAuthorization();
        return app;
    }
}

/// <summary>Statik sunulan kök bileşen: head + 019'un sayfalarını çizen yönlendirici.</summary>
public sealed class KimlikKoku : ComponentBase
{
    /// <summary>
    /// Renders a full HTML document whose Router scans the pages' assembly; HeadOutlet lets those
    /// pages write into head.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.AddMarkupContent(0, "<!DOCTYPE html>");
        b.OpenElement(1, "html");
        b.OpenElement(2, "head");
        b.AddMarkupContent(3, "<meta charset=\"utf-8\"><base href=\"/\">");
        b.OpenComponent<HeadOutlet>(4);
        b.CloseComponent();
        b.CloseElement();
        b.OpenElement(5, "body");
        b.OpenComponent<Router>(6);
        b.AddComponentParameter(7, nameof(Router.AppAssembly), typeof(CalsalorGirisSayfasi).Assembly);
        // The Found fragment draws each matched page with RouteView using its route data; a
        // separate builder b2 is used because the fragment runs later.
        b.AddComponentParameter(8, nameof(Router.Found), (RenderFragment<RouteData>)(rd => b2 =>
        {
            b2.OpenComponent<RouteView>(9);
            b2.AddComponentParameter(10, nameof(RouteView.RouteData), rd);
            b2.CloseComponent();
        }));
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
    }
}
