using Bunit;
using Erp.Ajan;
using Erp.Ajan.Ayarlar;
using Erp.Ajan.Blazor;
using Erp.Ajan.Eposta;
using Erp.Ajan.Zamanlama;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BorcTakip.Tests.ErpAjanBlazor;

public sealed class AjanArayuzTestleri : BunitContext
{
    public AjanArayuzTestleri()
    {
        Services.AddLocalization();
        JSInterop.Mode = JSRuntimeMode.Loose;
    }

    [Fact]
    public void Zamanlama_formu_gecersiz_saati_reddeder_gecerliyi_ve_gun_secimini_bildirir()
    {
        ZamanlamaAyari? son = null;
        var c = Render<AjanZamanlamaFormu>(p => p
            .Add(x => x.Id, "z")
            .Add(x => x.Value, new ZamanlamaAyari(true, ZamanlamaKipi.Gunluk, Saat: 7))
            .Add(x => x.ValueChanged, v => son = v));

        c.Find("#z-saat").Change("25:00");
        Assert.Null(son);
        Assert.Contains("SS:DD", c.Find("[data-testid=zamanlama-hata]").TextContent);

        c.Find("#z-saat").Change("9.30");
        Assert.Equal((9, 30), (son!.Saat, son.Dakika));
        Assert.Empty(c.FindAll("[data-testid=zamanlama-hata]"));

        // Tanımsız maske "her gün" görünür; Pazar kapatılınca yalnız onun biti düşer.
        c.Find("#z-g0").Change(false);
        Assert.Equal(126, son.GunMaskesi);
    }

    [Fact]
    public void Eposta_paneli_test_iletisini_klasore_yazar_gecersiz_adresi_reddeder()
    {
        var kok = Path.Combine(Path.GetTempPath(), "ajan-panel-" + Guid.NewGuid().ToString("N"));
        var s = new AjanSecenekleri { UrunKodu = "DENEME", UrunAdi = "Deneme", VeriKlasoru = kok };
        Services.AddSingleton(s);
        Services.AddSingleton<IEpostaGonderici>(new EpostaGonderici(s));
        Services.AddSingleton(new AjanAyarlari(new BellekAyarDeposu(), new DataProtectionSirKoruyucu(new EphemeralDataProtectionProvider())));
        var c = Render<AjanEpostaPaneli>();
        c.Find("#ajan-kip-klasor").Change(true);

        var alici = c.Find("input[type=email][aria-label]");
        alici.Change("yanlis-adres");
        c.Find("button[title^='Kaydetmeden']").Click();
        Assert.Contains("Geçerli bir e-posta", c.Find(".alert-danger").TextContent);

        c.Find("input[type=email][aria-label]").Change("ali@firma.com.tr");
        c.Find("button[title^='Kaydetmeden']").Click();
        c.WaitForAssertion(() => Assert.Contains("klasöre yazıldı", c.Find(".alert-success").TextContent));
        var eml = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(kok, "giden-eposta"), "*.eml")));
        Assert.Contains("ali@firma.com.tr", eml);
        Directory.Delete(kok, true);
    }
}
