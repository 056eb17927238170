/*
 * Integration tests for the agent host, wired the same way as the program through AddErpAjan on an
 * in-memory TestServer. Each test gets a freshly named SQL database and a temporary data folder,
 * and the licensing URL points at an unused local port. The private DenemeIsi job and a manual
 * TimeProvider drive the runner, the scheduler, settings and secrets, the run archive, folder-mode
 * e-mail with its ledger, the health endpoint and the updater settings writer. Results are read
 * back through the registered services, raw SQL or HTTP. InitializeAsync builds and starts the app
 * and DisposeAsync tears it down; one test rebuilds it with an e-mail module name.
 */
using System.Net;
using System.Text.Json;
using Erp.Ajan;
using Erp.Ajan.Ayarlar;
using Erp.Ajan.Calisma;
using Erp.Ajan.Eposta;
using Erp.Ajan.Guncelleme;
using Erp.Ajan.Isler;
using Erp.Ajan.Rapor;
using Erp.Ajan.Saglik;
using Erp.Ajan.Veri;
using Erp.Ajan.Zamanlama;
using BorcTakip.Tests.Ortak;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace BorcTakip.Tests.ErpAjan;

/// <summary>Ajan, programın kurduğu gibi (<c>AddErpAjan</c>) SQL yerine geçen sunucu üzerinde; lisans sunucusu bu makinede kapalı bir porttur.</summary>
public sealed class AjanTestleri(SqlSunucuFixture sql) : IClassFixture<SqlSunucuFixture>, IAsyncLifetime
{
    /// <summary>
    /// A unique temporary root per test instance; licence files, the updater folder, archives and
    /// outgoing mail all live under it, and it is removed on dispose.
    /// </summary>
    private readonly string _kok = Path.Combine(Path.GetTempPath(), "ajan-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Assigned by BaslatAsync; xUnit calls InitializeAsync before any test, so the field is set by
    /// the time tests use it.
    /// </summary>
    private WebApplication _app = null!;
    private HttpClient _http = null!;
    /// <summary>
    /// Resolves from the root provider, which suits the singleton services these tests use.
    /// </summary>
    private T Al<T>() where T : notnull => _app.Services.GetRequiredService<T>();

    public async Task InitializeAsync() => await BaslatAsync(null);

    private async Task BaslatAsync(string? epostaModulu)
    {
        var b = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = "Production" });
        b.WebHost.UseTestServer();
        // Twelve hex characters of a new Guid give every test its own database name.
        b.Configuration["ConnectionStrings:Ajan"] = sql.Sunucu.BaglantiDizesi("Ajan_" + Guid.NewGuid().ToString("N")[..12]);
        b.Configuration["ErpLicensing:ServerUrl"] = "http://127.0.0.1:9";
        // Redirects every licence file into the temporary root so tests never touch real licence
        // state.
        foreach (var (k, v) in new[] { ("CacheFile", "onbellek"), ("RevokedFile", "iptal"), ("OfflineLicenseFile", "cevrimdisi"), ("InstallationFile", "kimlik") })
            b.Configuration["ErpLicensing:" + k] = Path.Combine(_kok, "lisans", v);
        // The table prefix "DN" must match the raw queries below (DN_Config, DN_Eposta); the
        // product code "DENEME" is what the health endpoint reports.
        b.AddErpAjan(s =>
        {
            (s.UrunKodu, s.UrunAdi, s.ServisAdi, s.TabloOneki, s.VeriKlasoru) = ("DENEME", "Deneme", "ERP Deneme", "DN", _kok);
            s.GuncelleyiciKlasoru = Path.Combine(_kok, "guncelleyici");
            s.OtomatikGuncelleyici = false;
            // Null by default; a module name makes e-mail sending depend on the licence.
            s.EpostaModulu = epostaModulu;
        });
        b.Services.AddAjanIsi<DenemeIsi>();
        _app = b.Build();
        // Both endpoint groups must be mapped before StartAsync for the health and archive
        // requests to resolve.
        _app.MapAjanHealthz();
        _app.MapAjanArsiv();
        await _app.StartAsync();
        _http = _app.GetTestClient();
    }

    public async Task DisposeAsync()
    {
        // The app is disposed first so files under the root are released; a leftover lock raising
        // IOException is ignored.
        await _app.DisposeAsync();
        try { Directory.Delete(_kok, true); } catch (IOException) { }
    }

    [Fact]
    public async Task Sema_kurulur_ayarlar_ve_sirlar_gidip_gelir()
    {
        Assert.True(Al<AjanSemaKurucu>().Hazir);
        var a = Al<AjanAyarlari>();
        await a.MetinYazAsync("Deneme.Metin", "değer");
        await a.SayiYazAsync("Deneme.Sayi", 1234);
        await a.SirYazAsync("Deneme.Sir", "gizli-parola");
        Assert.Equal("değer", await a.MetinAsync("Deneme.Metin"));
        Assert.Equal(1234, await a.SayiAsync("Deneme.Sayi", 0));
        // The secret reads back decrypted through the settings service, while the raw column
        // checked below must not contain the plain text.
        Assert.Equal(new SirDurumu("gizli-parola", true, false), await a.SirAsync("Deneme.Sir"));

        // Sır tabloda şifreli durur ve düz değerlerin listesinde görünmez.
        var korunmus = await Al<AjanSql>().TekDegerAsync<string>("SELECT ProtectedValue FROM dbo.DN_Config WHERE [Key] = @k", default, ("@k", "Deneme.Sir"));
        Assert.DoesNotContain("gizli-parola", korunmus);
        Assert.DoesNotContain("gizli-parola", (await a.TumuAsync()).Values);

        // Boş sır kayıtlıyı korur; silinen sır kayıtlı sayılmaz.
        await a.SirYazAsync("Deneme.Sir", "");
        Assert.True((await a.SirAsync("Deneme.Sir")).Kayitli);
        await a.SirSilAsync("Deneme.Sir");
        Assert.False((await a.SirAsync("Deneme.Sir")).Kayitli);
    }

    [Fact]
    public async Task Is_calisir_kayit_arsiv_eposta_ve_defter_olusur()
    {
        var a = Al<AjanAyarlari>();
        var klasor = Path.Combine(_kok, "giden");
        // Folder mode writes .eml files into "giden" instead of using SMTP.
        await new SmtpProfili(GonderimKipi.Klasor, KlasorYolu: klasor, GonderenAdres: "ajan@firma.com.tr").YazAsync(a);
        await AliciGrubu.YazAsync(a, [new AliciGrubu("muh", "Muhasebe", ["muhasebe@firma.com.tr"])]);
        // Subject placeholders expand as the ledger query below expects: {urun} becomes "Deneme",
        // {is} the job name, {durum} "Uyarı" and {adet} "3", which comes from the job's Degerler.
        await a.NesneYazAsync(IsAyarAnahtarlari.Eposta(DenemeIsi.Kodu),
            new EpostaAyari(true, ["muh"], "[{urun}] {is} — {durum} · {adet} kayıt", false, true, true));
        CalismaKaydi? duyurulan = null;
        var calistirici = Al<AjanCalistirici>();
        // The handler captures the record passed to CalismaBitti, so the test can check that the
        // event fired for this run.
        calistirici.CalismaBitti += k => duyurulan = k;

        var k = await calistirici.CalistirAsync(DenemeIsi.Kodu, Tetik.Elle, "ali");

        var kayit = await Al<ICalismaDeposu>().GetirAsync(k.Id);
        Assert.NotNull(kayit);
        // Status comes from the job's result (Uyari); "adet" is read from the values the job
        // returned.
        Assert.Equal(("Uyari", "Gonderildi", "3"), (kayit.Durum, kayit.EpostaDurumu, kayit.Deger("adet")));
        Assert.Equal(k.Id, duyurulan?.Id);
        // The archive holds the Excel attachment and the HTML report, listed here in name order.
        Assert.Equal(["liste.xlsx", "rapor.html"], Al<CalismaArsivi>().Dosyalar(kayit.ArsivKlasoru!).Select(Path.GetFileName));

        var eml = await File.ReadAllTextAsync(Assert.Single(Directory.GetFiles(klasor, "*.eml")));
        Assert.Contains("muhasebe@firma.com.tr", eml);
        Assert.Contains("liste.xlsx", eml);
        Assert.Equal(1, await Al<AjanSql>().TekDegerAsync<int>(
            "SELECT COUNT(*) FROM dbo.DN_Eposta WHERE CalismaId = @c AND Durum = N'Gonderildi' AND Konu = @k", default,
            ("@c", k.Id), ("@k", "[Deneme] Deneme işi — Uyarı · 3 kayıt")));

        // Geçmiş çekmecesindeki bağlantı biçimi: /ajan/arsiv/{id:N}/{dosya}.
        var html = await _http.GetAsync($"/ajan/arsiv/{k.Id:N}/rapor.html");
        Assert.Equal("<h1>Deneme raporu</h1>", await html.Content.ReadAsStringAsync());
        var indir = await _http.GetAsync($"/ajan/arsiv/{k.Id:N}/liste.xlsx?indir=true");
        Assert.Equal("liste.xlsx", indir.Content.Headers.ContentDisposition?.FileName);
        // An encoded path-traversal file name and an unknown run id both answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync($"/ajan/arsiv/{k.Id:N}/..%2F..%2Fbaglanti.dat")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync($"/ajan/arsiv/{Guid.NewGuid():N}/rapor.html")).StatusCode);
    }

    [Fact]
    public async Task Hata_veren_is_hata_kaydiyla_kapanir_lisanssiz_eposta_modulu_gondermez()
    {
        // Disposes the app built by InitializeAsync and rebuilds it with an e-mail module; with
        // the licence server unreachable, the module is not licensed.
        await _app.DisposeAsync();
        await BaslatAsync("DENEME.EPOSTA");
        var a = Al<AjanAyarlari>();
        await new SmtpProfili(GonderimKipi.Klasor, KlasorYolu: Path.Combine(_kok, "giden")).YazAsync(a);
        await AliciGrubu.YazAsync(a, [new AliciGrubu("muh", "Muhasebe", ["muhasebe@firma.com.tr"])]);
        await a.NesneYazAsync(IsAyarAnahtarlari.Eposta(DenemeIsi.Kodu), new EpostaAyari(true, ["muh"], "", true, false, false));

        // The "hata" parameter makes DenemeIsi throw, and its message becomes the run's Hata text.
        var k = await Al<AjanCalistirici>().CalistirAsync(DenemeIsi.Kodu, Tetik.Elle, "ali",
            new Dictionary<string, string> { ["hata"] = "Logo'ya bağlanılamadı" });

        var kayit = (await Al<ICalismaDeposu>().GetirAsync(k.Id))!;
        Assert.Equal(("Hata", "Logo'ya bağlanılamadı", "LisansYok"), (kayit.Durum, kayit.Hata, kayit.EpostaDurumu));
        Assert.NotNull(kayit.Bitis);
        // No mail was sent, so the delivery folder was never created.
        Assert.False(Directory.Exists(Path.Combine(_kok, "giden")));
    }

    [Fact]
    public async Task Zamanlayici_plani_yazar_ve_zamani_gelen_isi_calistirir()
    {
        // The clock starts at 09:00 UTC and the local zone is UTC, so planned DateTime values
        // equal the UTC times.
        var saat = new ElleSaat(new DateTimeOffset(2026, 3, 2, 9, 0, 0, TimeSpan.Zero));
        // The scheduler is built by hand instead of resolved, so the manual clock can be injected.
        var z = new AjanZamanlayici(Al<AjanCalistirici>(), Al<AjanAyarlari>(), Al<AjanSql>(), Al<CalismaArsivi>(),
            Al<AjanSemaKurucu>(), NullLogger<AjanZamanlayici>.Instance, saat);
        await Al<AjanAyarlari>().ZamanlamaYazAsync(DenemeIsi.Kodu, new ZamanlamaAyari(true, ZamanlamaKipi.Aralik, AralikDakika: 15));

        // The first pass only plans: 09:00 plus 15 minutes gives 09:15, stored in round-trip
        // format, and nothing has run yet.
        await z.TurAsync(default);
        Assert.Equal(new DateTime(2026, 3, 2, 9, 15, 0), z.Plan[DenemeIsi.Kodu]);
        Assert.Equal("2026-03-02T09:15:00.0000000", await Al<AjanAyarlari>().MetinAsync(IsAyarAnahtarlari.SonrakiCalisma(DenemeIsi.Kodu)));
        Assert.Empty(await Al<ICalismaDeposu>().SonAsync(DenemeIsi.Kodu, 10));

        // Moving the clock to 09:16 passes 09:15, so the next pass runs the job with the Zamanli
        // trigger and plans 09:16 plus 15, which is 09:31, counted from the run time.
        saat.Simdi = saat.Simdi.AddMinutes(16);
        await z.TurAsync(default);
        var k = Assert.Single(await Al<ICalismaDeposu>().SonAsync(DenemeIsi.Kodu, 10));
        Assert.Equal(Tetik.Zamanli, k.Tetik);
        Assert.Equal(new DateTime(2026, 3, 2, 9, 31, 0), z.Plan[DenemeIsi.Kodu]);
    }

    [Fact]
    public async Task Healthz_veritabani_ve_lisansi_bildirir()
    {
        using var j = JsonDocument.Parse(await _http.GetStringAsync("/healthz"));
        var r = j.RootElement;
        Assert.Equal(("DENEME", "ok", "ok"), (r.GetProperty("urun").GetString(), r.GetProperty("durum").GetString(), r.GetProperty("veritabani").GetString()));
        // The licence is reported invalid because the licence server port is unreachable.
        Assert.False(r.GetProperty("lisans").GetProperty("gecerli").GetBoolean());
    }

    [Fact]
    public async Task Guncelleyici_anahtari_kurulu_degilse_ve_klasor_guvenli_degilse_yazilmaz()
    {
        var y = Al<GuncelleyiciAyarYazici>();
        // Returns KuruluDegil while the updater folder does not exist; the later status still
        // reports a manual key (ElleVar).
        Assert.Equal(GuncelleyiciYazmaSonucu.KuruluDegil, await y.ElleAnahtarKaydetAsync("anahtar-1"));

        var klasor = Path.Combine(_kok, "guncelleyici");
        Directory.CreateDirectory(klasor);
        // An existing folder without a settings file gives EksikYapilandirma.
        Assert.Equal(GuncelleyiciYazmaSonucu.EksikYapilandirma, await y.YazAsync());
        await File.WriteAllTextAsync(Path.Combine(klasor, "ayarlar.json"), """{"ErpUpdate":{"ServerUrl":"http://127.0.0.1:1"}}""");
        // Bu makinede (Windows dışı) erişim listesi denetlenemez: anahtar bir sır olduğundan yazılmaz.
        Assert.Equal(GuncelleyiciYazmaSonucu.AclGuvensiz, await y.YazAsync());
        Assert.DoesNotContain("anahtar-1", await File.ReadAllTextAsync(Path.Combine(klasor, "ayarlar.json")));
        var d = await y.DurumAsync();
        // The status reads installed, ACL not safe, key from the manual screen, and manual key
        // present.
        Assert.Equal((true, false, GuncellemeAnahtarKaynagi.ElleEkran, true), (d.Kurulu, d.AclGuvenli, d.Kaynak, d.ElleVar));
    }

    [Theory]
    [InlineData(ZamanlamaKipi.Aralik, "2026-03-06 19:30", "2026-03-09 07:00")]   // pencere 07-19, hafta içi: Cuma akşamından Pazartesi sabahına
    [InlineData(ZamanlamaKipi.Gunluk, "2026-03-06 08:00", "2026-03-09 07:30")]   // hafta içi 07:30: Cuma geçti, Pazartesi
    [InlineData(ZamanlamaKipi.Haftalik, "2026-03-06 08:00", "2026-03-09 07:30")] // Pazartesi 07:30
    [InlineData(ZamanlamaKipi.Aylik, "2027-02-01 08:00", "2027-02-28 07:30")]    // ayın 31'i Şubat'ta son güne düşer
    public void Sonraki_zaman_her_kipte_kurallara_uyar(ZamanlamaKipi kip, string simdi, string beklenen)
    {
        // One setting serves all modes: a 90-minute interval, 07:30 time, weekday 1, day 31 and
        // the weekday mask; the window 420 to 1140 minutes is 07:00 to 19:00.
        var z = new ZamanlamaAyari(true, kip, AralikDakika: 90, Saat: 7, Dakika: 30, HaftaGunu: 1, AyinGunu: 31,
            GunMaskesi: ZamanlamaAyari.HaftaIci, PencereBaslangicDk: 420, PencereBitisDk: 1140);
        Assert.Equal(DateTime.Parse(beklenen), z.Sonraki(DateTime.Parse(simdi)));
    }

    [Fact]
    public void Alici_listesi_gecerli_ve_gecersiz_adreslere_ayrilir()
    {
        var (gecerli, gecersiz) = AliciGrubu.Ayristir("ali@firma.com.tr; veli@ofis.com,\nALI@firma.com.tr  yanlis ayse@yerel Ad <x@y.com>");
        Assert.Equal(["ali@firma.com.tr", "veli@ofis.com"], gecerli);
        Assert.Equal(["yanlis", "ayse@yerel", "Ad", "<x@y.com>"], gecersiz);
    }

    /// <summary>Deneme işi: parametreyle hata fırlatır, yoksa HTML rapor ve bir Excel ekiyle uyarı döner.</summary>
    private sealed class DenemeIsi : IAjanIsi
    {
        public const string Kodu = "deneme";
        public string Kod => Kodu;
        public string Ad => "Deneme işi";
        public string ZamanlamaModulu => "DENEME.ZAMAN";
        public ZamanlamaAyari VarsayilanZamanlama => new();

        public Task<IsSonucu> CalistirAsync(IsBaglami b, CancellationToken ct)
        {
            // Any value for "hata" throws, so the runner's failure path can be tested with one
            // flag.
            if (b.Parametre("hata") is { } h) throw new InvalidOperationException(h);
            // A three-row Excel sheet becomes the attachment and archive file "liste.xlsx".
            var excel = ExcelKitabi.Yaz([new ExcelSayfasi("Liste", [new ExcelKolon("No", ExcelKolonTuru.Tamsayi)], [[1], [2], [3]])]);
            return Task.FromResult(new IsSonucu(IsDurumu.Uyari, "3 kayıt", "<h1>Deneme raporu</h1>",
                [new EpostaEki("liste.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", excel)],
                Degerler: new Dictionary<string, string> { ["adet"] = "3" }));
        }
    }

    /// <summary>
    /// The current time is settable, so tests can move it forward; the local zone is fixed to UTC
    /// to keep local and UTC times equal.
    /// </summary>
    private sealed class ElleSaat(DateTimeOffset simdi) : TimeProvider
    {
        public DateTimeOffset Simdi { get; set; } = simdi;
        public override DateTimeOffset GetUtcNow() => Simdi;
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }
}
