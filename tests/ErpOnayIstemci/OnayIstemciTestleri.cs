/*
 * Runs the approval service and the app's webhook in one local web app and drives
 * IErpOnayIstemcisi against it. OnayOrtami starts the app once per test class. The service's
 * UygulamaAdresi points back at the same address, so an approval posts its signed event to the
 * webhook, which appends it to Olaylar under a lock. Each Istemci call builds its own container
 * from in-memory settings, so a test can vary the secret, the mode or the base address.
 */
using BorcTakip.Tests.Ortak;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Erp.Onay.Istemci;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Sunucular;
using Xunit;

namespace BorcTakip.Tests.ErpOnayIstemci;

/// <summary>Onay servisinin yerine geçeni ve uygulamanın webhook'u aynı sunucuda, 127.0.0.1'de boş bir portta.</summary>
public sealed class OnayOrtami : IAsyncLifetime
{
    /// <summary>
    /// Anahtar is the product secret shared by client and service, and Sir is the HMAC secret for
    /// webhook signatures.
    /// </summary>
    public const string Anahtar = "urun-sirri", Sir = "webhook-sirri";
    public string Adres { get; private set; } = "";
    public List<OnayOlayi> Olaylar { get; } = [];
    private WebApplication _app = null!;

    public async Task InitializeAsync()
    {
        Adres = $"http://127.0.0.1:{Ag.BosPort()}";
        _app = await Ag.SunucuBaslatAsync(Adres, new()
        {
            ["OnayServisi:Anahtar"] = Anahtar, ["OnayServisi:WebhookSirri"] = Sir, ["OnayServisi:UygulamaAdresi"] = Adres,
            ["ErpOnay:WebhookSirri"] = Sir,
        }, a =>
        {
            a.MapOnayServisi();
            a.MapErpOnayWebhook((o, _, _) => { lock (Olaylar) Olaylar.Add(o); return Task.CompletedTask; });
        }, b => b.Services.AddErpOnayIstemcisi(b.Configuration));
    }

    public Task DisposeAsync() => _app.DisposeAsync().AsTask();

    /// <summary>
    /// The default anahtar matches the service's Anahtar; other values exercise the fallback paths.
    /// </summary>
    public IErpOnayIstemcisi Istemci(string? anahtar = Anahtar, string mod = "LogoSurec", string? adres = null)
    {
        var c = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ErpOnay:Mod"] = mod, ["ErpOnay:TabanAdres"] = adres ?? Adres, ["ErpOnay:Urun"] = "borctakip", ["ErpOnay:UrunSirri"] = anahtar,
        }).Build();
        return new ServiceCollection().AddLogging().AddErpOnayIstemcisi(c).BuildServiceProvider()
            .GetRequiredService<IErpOnayIstemcisi>();
    }
}

public class OnayIstemciTestleri(OnayOrtami o) : IClassFixture<OnayOrtami>
{
    private static OnayBaslatIstegi Istek(string no) =>
        new("kapama", no, "dis.borctakip.kapama", null, null, "", "", "admin", new OnayRevizyon("ilk", "admin"), []);

    [Fact]
    public async Task Surec_baslar_durumu_okunur_iptal_edilir()
    {
        var i = o.Istemci();
        var test = await i.TestEtAsync();
        Assert.True(test.Basarili);
        Assert.Contains("dis.borctakip.kapama", test.Sablonlar!);

        var s = await i.BaslatAsync(Istek("K-1"));
        Assert.Equal(OnayBaslatTuru.LogoOnayi, s.Tur);
        Assert.True(s.LogoSurecte);
        Assert.True(s.Surec!.Yeni);
        // Starting again with the same external number K-1 returns the existing process, with Yeni
        // false.
        Assert.False((await i.BaslatAsync(Istek("K-1"))).Surec!.Yeni);

        var d = await i.DurumAsync(s.Surec.SurecId);
        Assert.Equal(("devam", "K-1", false), (d.Durum, d.DisKayitNo, d.Sonuclandi));
        var iptal = await i.IptalAsync(s.Surec.SurecId, "vazgeçildi");
        Assert.Equal(("iptal", true), (iptal.Durum, iptal.Sonuclandi));
        // A second cancel is a conflict (409) and an unknown id 999 is 404; both surface through
        // ErpOnayHatasi.HttpKodu.
        var h = await Assert.ThrowsAsync<ErpOnayHatasi>(() => i.IptalAsync(s.Surec.SurecId));
        Assert.Equal(409, h.HttpKodu);
        Assert.Equal(404, (await Assert.ThrowsAsync<ErpOnayHatasi>(() => i.DurumAsync(999))).HttpKodu);
    }

    [Fact]
    public async Task Ulasilamayan_ya_da_yetkisiz_servis_onayi_uygulamaya_dusurur()
    {
        // A wrong secret does not throw: the start falls back to in-app approval, with Neden
        // Yetkisiz and the service's message.
        var yanlis = await o.Istemci(anahtar: "yanlis").BaslatAsync(Istek("K-2"));
        Assert.Equal((OnayBaslatTuru.UygulamaIciOnay, GeriDusmeNedeni.Yetkisiz, true), (yanlis.Tur, yanlis.Neden, yanlis.UygulamaIciOnayGerekli));
        Assert.Equal("ürün ya da anahtar geçersiz", yanlis.Mesaj);
        Assert.False((await o.Istemci(anahtar: "yanlis").TestEtAsync()).Basarili);

        // An empty secret gives YapilandirmaEksik, port 1 gives Erisilemiyor and an unknown
        // process type gives IstekHatasi. Mode UygulamaIci is in-app by choice, so Neden stays
        // Yok.
        Assert.Equal(GeriDusmeNedeni.YapilandirmaEksik, (await o.Istemci(anahtar: "").BaslatAsync(Istek("K-2"))).Neden);
        Assert.Equal(GeriDusmeNedeni.Erisilemiyor, (await o.Istemci(adres: "http://127.0.0.1:1").BaslatAsync(Istek("K-2"))).Neden);
        var bozuk = await o.Istemci().BaslatAsync(Istek("K-2") with { SurecTipi = "yok" });
        Assert.Equal(GeriDusmeNedeni.IstekHatasi, bozuk.Neden);
        var ic = await o.Istemci(mod: "UygulamaIci").BaslatAsync(Istek("K-2"));
        Assert.Equal((OnayBaslatTuru.GeriDusmeyenUygulamaOnayi, GeriDusmeNedeni.Yok), (ic.Tur, ic.Neden));
    }

    [Fact]
    public async Task Onaylanan_surecin_imzali_olayi_uygulamaya_ulasir()
    {
        var s = (await o.Istemci().BaslatAsync(Istek("K-3"))).Surec!;
        using var http = new HttpClient();
        var y = await http.PostAsync($"{o.Adres}/api/surecler/{s.SurecId}/onayla",
            new StringContent("""{"kim":"mudur","yorum":"uygun"}""", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, y.StatusCode);
        OnayOlayi olay;
        // Olaylar is read right after the approve call returns OK, so the webhook must already
        // have been delivered by then.
        lock (o.Olaylar) olay = o.Olaylar.Single(x => x.SurecId == s.SurecId);
        Assert.Equal(("onaylandi", "K-3", "mudur", "uygun"), (olay.Olay, olay.DisKayitNo, olay.SonIslemYapan, olay.SonYorum));
    }

    [Theory]
    [InlineData("imza", 0, """{"surecId":777,"olay":"onaylandi"}""", 401)]
    [InlineData("", -11, """{"surecId":777,"olay":"onaylandi"}""", 401)]
    [InlineData("", 0, "json değil", 400)]
    [InlineData("", 0, """{"surecId":0}""", 400)]
    public async Task Webhook_imzasiz_eski_ya_da_bozuk_istegi_geri_cevirir(string bozukImza, int dakika, string govde, int beklenen)
    {
        // The signature is HMAC-SHA256 with Sir over the Unix-seconds timestamp, a dot and the
        // body, hex-encoded; dakika -11 moves the timestamp eleven minutes into the past.
        var zaman = DateTimeOffset.UtcNow.AddMinutes(dakika).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        var imza = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(OnayOrtami.Sir), Encoding.UTF8.GetBytes(zaman + "." + govde)));
        using var istek = new HttpRequestMessage(HttpMethod.Post, o.Adres + "/api/onay/webhook") { Content = new StringContent(govde) };
        istek.Headers.Add("X-Erp-Onay-Zaman", zaman);
        // A non-empty bozukImza flips the first hex digit (0 becomes 1, anything else becomes 0),
        // so the signature is wrong by exactly one character.
        istek.Headers.Add("X-Erp-Onay-Imza", bozukImza == "" ? imza : (imza[0] == '0' ? "1" : "0") + imza[1..]);
        using var http = new HttpClient();
        Assert.Equal(beklenen, (int)(await http.SendAsync(istek)).StatusCode);
        // No rejected request may add an event for process 777 or 0.
        lock (o.Olaylar) Assert.DoesNotContain(o.Olaylar, x => x.SurecId is 777 or 0);
        // With a blank secret, Dogrula rejects even this signature.
        Assert.False(ErpOnayImza.Dogrula("", zaman, imza, govde, DateTimeOffset.UtcNow, TimeSpan.FromMinutes(10)));
    }
}
