/*
 * bUnit tests for the agent's Blazor components, with services wired by hand from in-memory stores
 * and ephemeral data protection instead of the full host. They cover the schedule form's time
 * parsing and weekday mask, and the e-mail panel's test send in folder mode with address checking.
 * They also check the run history, which refreshes after a run finishes and links the archived
 * files in its drawer.
 */
using Bunit;
using Erp.Ajan;
using Erp.Ajan.Ayarlar;
using Erp.Ajan.Blazor;
using Erp.Ajan.Calisma;
using Erp.Ajan.Eposta;
using Erp.Ajan.Isler;
using Erp.Ajan.Zamanlama;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace BorcTakip.Tests.ErpAjanBlazor;

public sealed class AjanArayuzTestleri : BunitContext
{
    public AjanArayuzTestleri()
    {
        // Localization backs the components' text resources; Loose JS interop keeps unplanned JS
        // calls from failing renders.
        Services.AddLocalization();
        JSInterop.Mode = JSRuntimeMode.Loose;
    }

    [Fact]
    public void Zamanlama_formu_gecersiz_saati_reddeder_gecerliyi_ve_gun_secimini_bildirir()
    {
        ZamanlamaAyari? son = null;
        // ValueChanged stores each emitted value, so "son" staying null proves an invalid input
        // was not propagated.
        var c = Render<AjanZamanlamaFormu>(p => p
            .Add(x => x.Id, "z")
            .Add(x => x.Value, new ZamanlamaAyari(true, ZamanlamaKipi.Gunluk, Saat: 7))
            .Add(x => x.ValueChanged, v => son = v));

        // "25:00" is out of range; the error text shows the expected SS:DD format.
        c.Find("#z-saat").Change("25:00");
        Assert.Null(son);
        Assert.Contains("SS:DD", c.Find("[data-testid=zamanlama-hata]").TextContent);

        // A dot separator is accepted, so "9.30" becomes 9:30 and clears the error.
        c.Find("#z-saat").Change("9.30");
        Assert.Equal((9, 30), (son!.Saat, son.Dakika));
        Assert.Empty(c.FindAll("[data-testid=zamanlama-hata]"));

        // Tanımsız maske "her gün" görünür; Pazar kapatılınca yalnız onun biti düşer.
        c.Find("#z-g0").Change(false);
        // All seven day bits make 127; clearing bit 0 gives 127 - 1 = 126.
        Assert.Equal(126, son.GunMaskesi);
    }

    [Fact]
    public void Eposta_paneli_test_iletisini_klasore_yazar_gecersiz_adresi_reddeder()
    {
        var kok = Path.Combine(Path.GetTempPath(), "ajan-panel-" + Guid.NewGuid().ToString("N"));
        var s = new AjanSecenekleri { UrunKodu = "DENEME", UrunAdi = "Deneme", VeriKlasoru = kok };
        Services.AddSingleton(s);
        // In folder mode the sender writes under the data folder's "giden-eposta" directory, where
        // the test looks for the .eml file.
        Services.AddSingleton<IEpostaGonderici>(new EpostaGonderici(s));
        Services.AddSingleton(new AjanAyarlari(new BellekAyarDeposu(), new DataProtectionSirKoruyucu(new EphemeralDataProtectionProvider())));
        var c = Render<AjanEpostaPaneli>();
        // Switching to folder mode keeps the test send off the network.
        c.Find("#ajan-kip-klasor").Change(true);

        var alici = c.Find("input[type=email][aria-label]");
        alici.Change("yanlis-adres");
        // The button whose title starts with "Kaydetmeden" sends a test message without saving the
        // settings.
        c.Find("button[title^='Kaydetmeden']").Click();
        Assert.Contains("Geçerli bir e-posta", c.Find(".alert-danger").TextContent);

        c.Find("input[type=email][aria-label]").Change("ali@firma.com.tr");
        c.Find("button[title^='Kaydetmeden']").Click();
        c.WaitForAssertion(() => Assert.Contains("klasöre yazıldı", c.Find(".alert-success").TextContent));
        var eml = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(kok, "giden-eposta"), "*.eml")));
        Assert.Contains("ali@firma.com.tr", eml);
        // The temporary folder is removed only when every assertion has passed.
        Directory.Delete(kok, true);
    }

    [Fact]
    public async Task Calisma_gecmisi_bitince_yenilenir_cekmecede_arsiv_dosyalarini_bagar()
    {
        var kok = Path.Combine(Path.GetTempPath(), "ajan-gecmis-" + Guid.NewGuid().ToString("N"));
        var s = new AjanSecenekleri { UrunKodu = "DENEME", UrunAdi = "Deneme", VeriKlasoru = kok };
        var ayarlar = new AjanAyarlari(new BellekAyarDeposu(), new DataProtectionSirKoruyucu(new EphemeralDataProtectionProvider()));
        var depo = new BellekCalismaDeposu();
        var arsiv = new CalismaArsivi(s);
        // E-posta ayarı yok: raporlayıcı lisansa hiç sormaz.
        var calistirici = new AjanCalistirici([new RaporIsi()], depo, arsiv,
            new EpostaRaporlayici(ayarlar, new EpostaGonderici(s), new BellekEpostaDefteri(), s, null!, NullLogger<EpostaRaporlayici>.Instance),
            TimeProvider.System, NullLogger<AjanCalistirici>.Instance);
        // The very same runner, store and archive instances are registered, so the component
        // observes the run started below.
        Services.AddSingleton(calistirici).AddSingleton<ICalismaDeposu>(depo).AddSingleton(arsiv);
        var c = Render<AjanCalismaGecmisi>();
        Assert.Empty(c.FindAll("tr.calsalor-data-row"));

        // The run is started outside the renderer; WaitForAssertion waits until the component
        // re-renders with the new row.
        var k = await calistirici.CalistirAsync("rapor", Tetik.Elle, "ali");
        c.WaitForAssertion(() => Assert.Single(c.FindAll("tr.calsalor-data-row")));
        // The row's titled button opens the drawer that lists the archive links.
        c.Find("tr.calsalor-data-row button[title]").Click();

        var bag = c.FindAll("aside a[href]").Select(a => a.GetAttribute("href")).ToList();
        Assert.Contains($"/ajan/arsiv/{k.Id:N}/rapor.html", bag);
        // Each file gets a view link and a download link that differ only by the indir=true query.
        Assert.Contains($"/ajan/arsiv/{k.Id:N}/rapor.html?indir=true", bag);
        Directory.Delete(kok, true);
    }

    private sealed class RaporIsi : IAjanIsi
    {
        public string Kod => "rapor";
        public string Ad => "Rapor";
        public string ZamanlamaModulu => "DENEME.ZAMAN";
        public ZamanlamaAyari VarsayilanZamanlama => new();
        public Task<IsSonucu> CalistirAsync(IsBaglami b, CancellationToken ct) =>
            Task.FromResult(new IsSonucu(IsDurumu.Basarili, "tamam", "<p>rapor</p>"));
    }
}
