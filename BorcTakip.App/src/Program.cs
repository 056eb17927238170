/*
 * Builds and runs the web host. It registers the agent under one table prefix, along with the
 * schemas, repositories and hosted services that the closing job needs. A single configuration
 * flag chooses between the in-memory demo environment and the real Logo environment. It then wires
 * identity, authorization policies, the approval client and localization, and maps the endpoints.
 * The demo flag is read once and reused for three things: the environment registration, the
 * identity demo option and the seeding that runs after start-up.
 */
using BorcTakip.App.Altyapi;
using BorcTakip.App.Components;
using BorcTakip.App.Resources;
using BorcTakip.Core.Calisma;
using BorcTakip.Core.Demo;
using BorcTakip.Core.Isler;
using BorcTakip.Core.Tanimlar;
using BorcTakip.Guncelleme;
using Calsalor.Blazor;
using Calsalor.Blazor.Auth;
using Calsalor.Blazor.Auth.Components;
using Calsalor.Blazor.Auth.Sql;
using Erp.Ajan;
using Erp.Ajan.Blazor;
using Erp.Ajan.Calisma;
using Erp.Ajan.Saglik;
using Erp.Ajan.Veri;
using Erp.Logo.Lobjects;
using Erp.Onay.Istemci;
using Microsoft.AspNetCore.Localization;

// Borç Takip web uygulaması: ajanı, kimliği, onay istemcisini, Logo çağırıcısını ve sayfaları birleştirir.
var builder = WebApplication.CreateBuilder(args);
// Bağlı Razor kütüphanelerinin _content/... dosyaları yayımlanmamış derlemede de sunulsun.
builder.WebHost.UseStaticWebAssets();

// The same prefix is passed to the agent options, each schema script and the SQL identity store,
// so all tables share it.
const string Onek = "BT";
var secenekler = builder.AddErpAjan(s =>
{
    s.UrunKodu = GuncelleyiciSabitleri.UrunKodu;
    s.UrunAdi = "Borç Takip";
    s.ServisAdi = "ERP BorcTakip";
    s.TabloOneki = Onek;
    // Binding the "Ajan" section after the fixed values lets configuration override any of them.
    builder.Configuration.GetSection("Ajan").Bind(s);
    // Göreli veri klasörü (appsettings: .veri/borctakip) tam yola çevrilir; Results.File göreli yolu web kökünde arar.
    if (s.VeriKlasoru is { Length: > 0 } k) s.VeriKlasoru = Path.GetFullPath(k);
});
var sv = builder.Services;
sv.AddAjanSemasi(TanimDeposu.Semasi(Onek));
sv.AddAjanSemasi(SqlKapamaCalismaDeposu.Semasi(Onek));
sv.AddAjanSemasi(IkiAdimSemasi.Betik(Onek));
sv.AddAjanIsi<BorcKapamaIsi>();
sv.AddSingleton<TanimDeposu>();
// The reader interface resolves to the same TanimDeposu singleton instead of a second instance.
sv.AddSingleton<ITanimOkuyucu>(sp => sp.GetRequiredService<TanimDeposu>());
sv.AddSingleton<IKapamaCalismaDeposu, SqlKapamaCalismaDeposu>();
sv.AddSingleton<IDisOnayKanali, ErpOnayDisKanali>();
// The panel's semaphore allows one closing at a time only because this single instance is shared
// by pages and the webhook handler.
sv.AddSingleton<KapamaPaneli>();
sv.AddSingleton<LogoSurecOnaySonuclari>();
sv.AddSingleton<KurulumDurumu>();
// Registering the hosted service through the existing singleton means the Tamam value loaded in
// StartAsync is the one that pages and DemoTohumla read; AddHostedService<KurulumDurumu>() would
// create a separate instance.
sv.AddHostedService(sp => sp.GetRequiredService<KurulumDurumu>());
sv.AddSingleton<TanimZamanlayici>();
sv.AddHostedService(sp => sp.GetRequiredService<TanimZamanlayici>());
sv.AddSingleton<IkiAdimDeposu>();

// Logo: gerçek ortam ya da (Demo:Enabled) örnek verili bellek ortamı.
sv.AddErpLogoLobjects(GuncelleyiciSabitleri.UrunKodu.ToLowerInvariant());
// GetValue<bool> yields false when the key is absent, so the real Logo environment is the default.
var demo = builder.Configuration.GetValue<bool>("Demo:Enabled");
if (demo)
{
    sv.AddSingleton<DemoKapamaOrtami>();
    sv.AddSingleton<IKapamaOrtami>(sp => sp.GetRequiredService<DemoKapamaOrtami>());
    sv.AddSingleton<DemoTohumu>();
    sv.AddHostedService<DemoSifirlayici>();
}
else sv.AddSingleton<IKapamaOrtami, LogoKapamaOrtami>();

// Kimlik: kullanıcılar ajanın veritabanında; ikinci adım authenticator kodu.
sv.AddCalsalorKimlik("BorcTakip.Oturum", k =>
{
    k.UygulamaAdi = "Borç Takip";
    k.UygulamaAdiEn = "Debt Tracking";
    k.SurumDerlemesi = typeof(Program).Assembly;
    k.DilDegistirUrl = "/set-culture?culture={kultur}&redirect={donus}";
    k.Roller = ["Admin", "Operator"];
    k.YoneticiRolu = "Admin";
    k.YoneticiKullaniciAdi = "admin";
    k.DemoAcik = demo;
    k.TemaDugmesi = true;
});
// The connection string is taken from the agent connection when the store is resolved.
sv.AddCalsalorSqlKimlikDeposu(sp => sp.GetRequiredService<IAjanBaglanti>().BaglantiDizesi, Onek);
sv.AddSingleton<ICalsalorIkinciAdim, BorcTakipIkinciAdim>();
sv.AddCalsalorPostaEposta(builder.Configuration);
sv.AddCalsalorWApiMesaj(builder.Configuration);
sv.AddAuthorizationBuilder()
    .AddPolicy("Admin", p => p.RequireRole("Admin"))
    .AddPolicy("Yonetim", p => p.RequireRole("Admin", "Operator"));

sv.AddErpOnayIstemcisi(builder.Configuration);
sv.AddErpAjanArayuzu();
sv.AddLocalization();
sv.AddCalsalorGridEtiketleri<AppStrings>();
sv.AddCalsalorDiyalogEtiketleri<AppStrings>();
sv.AddSingleton<ICalsalorGridSablonDeposu, CalsalorBellekGridSablonDeposu>();
sv.AddRazorComponents().AddInteractiveServerComponents();

var app = builder.Build();

string[] kulturler = ["tr-TR", "en-US"];
// The first entry, tr-TR, is the default culture.
app.UseRequestLocalization(new RequestLocalizationOptions()
    .SetDefaultCulture(kulturler[0]).AddSupportedCultures(kulturler).AddSupportedUICultures(kulturler));
app.UseStaticFiles();
app.UseAuthentication();
app.UseAuthorization();
app.UseCalsalorParolaDegisimZorlamasi();
app.UseAntiforgery();

// Dil seçimi çereze yazılır; yalnız yerel adrese dönülür.
app.MapGet("/set-culture", (string? culture, string? redirect, HttpContext ctx) =>
{
    // Unlisted cultures are ignored without writing a cookie, but the redirect still happens.
    if (culture is not null && kulturler.Contains(culture))
        ctx.Response.Cookies.Append(CookieRequestCultureProvider.DefaultCookieName,
            CookieRequestCultureProvider.MakeCookieValue(new RequestCulture(culture)),
            new CookieOptions { Expires = DateTimeOffset.UtcNow.AddYears(1), IsEssential = true, SameSite = SameSiteMode.Lax });
    return Results.LocalRedirect(CalsalorKimlikUzantilari.GuvenliDonus(redirect, "/"));
}).AllowAnonymous();
app.MapCalsalorKimlik();
app.MapAjanHealthz();
app.MapAjanArsiv().RequireAuthorization();
app.MapMusteriPaketi();
// If another closing is running, the approval handling throws, and the exception leaves this
// handler.
app.MapErpOnayWebhook((olay, sp, ct) => sp.GetRequiredService<LogoSurecOnaySonuclari>().OlayIsleAsync(olay, ct));
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(CalsalorGirisSayfasi).Assembly);

// Not awaited; the method waits for ApplicationStarted itself, so the hosted KurulumDurumu has
// already loaded its state.
if (demo) _ = DemoTohumla(app);
app.Run();

// Demo: kurulum tamamsa örnek tanımlar açılışta bir kez tohumlanır (sonrası DemoSifirlayici'nin).
static async Task DemoTohumla(WebApplication app)
{
    var yasam = app.Services.GetRequiredService<IHostApplicationLifetime>();
    // TrySetResult turns the start callback into an awaitable task and tolerates being called more
    // than once.
    var hazir = new TaskCompletionSource();
    yasam.ApplicationStarted.Register(() => hazir.TrySetResult());
    await hazir.Task;
    // The task is discarded, so failures are logged here rather than lost.
    try
    {
        if (app.Services.GetRequiredService<KurulumDurumu>().Tamam)
            await app.Services.GetRequiredService<DemoTohumu>().SifirlaAsync(yasam.ApplicationStopping);
    }
    catch (Exception ex) { app.Logger.LogWarning(ex, "Demo tohumu açılışta kurulamadı."); }
}
