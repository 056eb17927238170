/*
 * Exercises the user-management component through bUnit against a SQL-backed user store. The
 * constructor registers the options, the store and the identity service as singletons, so the
 * rendered component and the test share one store instance. The test seeds an administrator
 * through the service and renders the list. It then adds a user through the dialog, where a short
 * password is rejected first, and deletes that user through the confirmation prompt. Each step is
 * checked both in the rendered table and directly in the store.
 */
using BorcTakip.Tests.Ortak;
using Bunit;
using Calsalor.Blazor.Auth;
using Calsalor.Blazor.Auth.Components;
using Calsalor.Blazor.Auth.Sql;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BorcTakip.Tests.CalsalorBlazorAuth;

/// <summary>Kullanıcı yönetimi bileşeni, 010'un SQL deposuyla.</summary>
public class KullaniciYonetimiTestleri : BunitContext, IClassFixture<SqlSunucuFixture>
{
    /// <summary>
    /// Held as a field so the test can query the store directly and confirm what the component
    /// actually persisted.
    /// </summary>
    private readonly CalsalorSqlKullaniciDeposu _depo;

    public KullaniciYonetimiTestleri(SqlSunucuFixture sql)
    {
        // Loose mode makes unplanned JS interop calls from the component return defaults instead
        // of failing the render.
        JSInterop.Mode = JSRuntimeMode.Loose;
        DefaultWaitTimeout = TimeSpan.FromSeconds(10); // parola özeti ve SQL yük altında 1 sn'yi aşabilir
        string cs = sql.YeniVeritabani("Yonetim");
        // Demo mode is turned off and the role list holds only the administrator role and
        // "Kullanici"; the user added later is expected to end up with just "Kullanici".
        var secenekler = new CalsalorKimlikSecenekleri { Roller = [CalsalorKimlikMetinleri.YONETICI, "Kullanici"], DemoAcik = false };
        _depo = new CalsalorSqlKullaniciDeposu(() => cs, "Y");
        Services.AddSingleton(secenekler);
        Services.AddSingleton<ICalsalorKullaniciDeposu>(_depo);
        // The identity service wraps the same store instance and options; the reset-token helper
        // uses ephemeral data protection, so its keys exist only in memory for this process.
        Services.AddSingleton(new CalsalorKimlikServisi(_depo, secenekler, new CalsalorSifirlamaJetonu(new EphemeralDataProtectionProvider(), secenekler)));
    }

    [Fact]
    public async Task Yeni_kullanici_diyalogla_eklenir_onayla_silinir()
    {
        // The administrator is saved before rendering so the first table load already contains a
        // row to wait for.
        await Services.GetRequiredService<CalsalorKimlikServisi>().KaydetAsync(
            new CalsalorKullanici { KullaniciAdi = "yonetici", Roller = [CalsalorKimlikMetinleri.YONETICI] }, true, "Yonetici-Parola1", "test");
        var c = Render<CalsalorKullaniciYonetimi>();
        c.WaitForAssertion(() => Assert.Contains(c.FindAll("tr"), tr => tr.TextContent.Contains("yonetici")));
        // Both helpers run the DOM event on the component's dispatcher through InvokeAsync and
        // await it, so the handler's state changes finish before the next step runs.
        Task Tikla(string secici) => c.InvokeAsync(() => c.Find(secici).Click());
        Task Yaz(string secici, string deger) => c.InvokeAsync(() => c.Find(secici).Change(deger));

        await Tikla("[data-eylem=kullanici-yeni]");
        c.WaitForElement("[data-testid=kk-ad]");
        await Yaz("[data-testid=kk-ad]", "ayse");
        await Yaz("[data-testid=kk-eposta]", "ayse@ornek.test");
        // The short password must produce the short-password message while the dialog stays open,
        // so the next write to the same password field still finds it.
        await Yaz("[data-testid=kk-parola]", "zayif");
        await Tikla("[data-eylem=kullanici-kaydet]");
        c.WaitForAssertion(() => Assert.Contains(CalsalorKimlikMetinleri.Al("h_ParolaKisa"), c.Find(".alert-danger").TextContent));

        await Yaz("[data-testid=kk-parola]", "Ayse-Ilk-Parola1");
        await Tikla("[data-eylem=kullanici-kaydet]");
        c.WaitForAssertion(() => Assert.Contains(c.FindAll("tr"), tr => tr.TextContent.Contains("ayse@ornek.test")));
        // Reads the store directly to check what the dialog saved: only the "Kullanici" role, and
        // the must-change-password flag set.
        var ayse = (await _depo.BulAsync("ayse"))!;
        Assert.Equal(["Kullanici"], ayse.Roller);
        Assert.True(ayse.ParolaDegismeli);

        // The delete button is searched inside the row that holds the new user's e-mail, so the
        // administrator's row is never hit.
        await c.InvokeAsync(() => c.FindAll("tr").First(tr => tr.TextContent.Contains("ayse@ornek.test")).QuerySelector("[data-eylem=kullanici-sil]")!.Click());
        // The confirmation prompt renders asynchronously; waiting for its yes button avoids a
        // missing-element failure on the click that follows.
        c.WaitForElement("[data-calsalor-evet]");
        await Tikla("[data-calsalor-evet]");
        c.WaitForAssertion(() => Assert.DoesNotContain(c.FindAll("tr"), tr => tr.TextContent.Contains("ayse@ornek.test")));
        Assert.Null(await _depo.BulAsync("ayse"));
    }
}
