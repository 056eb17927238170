/*
 * Tests the debt-closing job the way the program wires it: a host built per test with the agent
 * services, BT_-prefixed tables, the definition and run repositories and BorcKapamaIsi. Each host
 * runs against either LogoKapamaOrtami over a SQL sample database or a DemoKapamaOrtami instance
 * handed in by the test. BorcTakipOrtami is shared by the class and provides the SQL server plus
 * one local HTTP server with the licensing and approval endpoints; the job's licence checks fail
 * against it. Tests save a definition, run the job through AjanCalistirici, then inspect stored
 * runs, archived reports and rows, and drive the code behind the licence gate directly to apply
 * and undo plans.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using BorcTakip.Core.Calisma;
using BorcTakip.Core.Demo;
using BorcTakip.Core.Isler;
using BorcTakip.Core.Logo;
using BorcTakip.Core.Tanimlar;
using BorcTakip.Tests.LogoWorker;
using BorcTakip.Tests.Ortak;
using Erp.Ajan;
using Erp.Ajan.Ayarlar;
using Erp.Ajan.Calisma;
using Erp.Ajan.Isler;
using Erp.Ajan.Veri;
using Erp.BorcKapama;
using Erp.Logo;
using Erp.Logo.Lobjects;
using Erp.Onay.Istemci;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Sunucular;
using Xunit;

namespace BorcTakip.Tests.BorcTakipCore;

/// <summary>
/// SQL yerine geçen sunucu ve dış servislerin yerine geçenleri (lisans sunucusu: hep reddeder; onay
/// servisi) 127.0.0.1'de boş bir portta.
/// </summary>
public sealed class BorcTakipOrtami : IAsyncLifetime
{
    /// <summary>
    /// One SQL server serves the whole class; each host and sample database gets its own database
    /// on it.
    /// </summary>
    public SqlSunucuFixture Sql { get; } = new();
    public string Adres { get; private set; } = "";
    private WebApplication _app = null!;

    public async Task InitializeAsync()
    {
        // The address is fixed before startup so each test host can use it for both
        // ErpLicensing:ServerUrl and ErpOnay:TabanAdres.
        Adres = $"http://127.0.0.1:{Ag.BosPort()}";
        // The approval key configured here must equal the ErpOnay:UrunSirri that BaslatAsync sets
        // when external approval is on.
        _app = await Ag.SunucuBaslatAsync(Adres, new() { ["OnayServisi:Anahtar"] = "urun-sirri" },
            a => { a.MapLisansSunucusu(); a.MapOnayServisi(); });
    }

    public async Task DisposeAsync()
    {
        // The HTTP server is stopped before the SQL fixture is disposed.
        await _app.DisposeAsync();
        Sql.Dispose();
    }
}

/// <summary>
/// Logo nesneleri stand-in'inin bağlantısı bir ortam değişkeni (worker süreci onu devralır); onu
/// değiştiren testler başka worker başlatan testlerle aynı anda koşmaz.
/// </summary>
[CollectionDefinition("Logo worker ortamı", DisableParallelization = true)]
public sealed class LogoWorkerKoleksiyonu;

/// <summary>Borç kapama işi, programın kurduğu gibi: ajan (<c>AddErpAjan</c>), BT_ tabloları, iş koşturucu.</summary>
[Collection("Logo worker ortamı")]
public sealed class BorcKapamaTestleri(BorcTakipOrtami o) : IClassFixture<BorcTakipOrtami>, IAsyncLifetime
{
    /// <summary>
    /// Holds the agent data folder and all licence files for this test; deleted in DisposeAsync.
    /// </summary>
    private readonly string _kok = Path.Combine(Path.GetTempPath(), "borctakip-test-" + Guid.NewGuid().ToString("N"));
    private WebApplication? _app;
    /// <summary>
    /// Resolves from the host built by BaslatAsync, so it may only be called after BaslatAsync.
    /// </summary>
    private T Al<T>() where T : notnull => _app!.Services.GetRequiredService<T>();

    /// <summary>Uygulamayı kurar; <paramref name="ortam"/> verilmezse Logo ortamı (LogoKapamaOrtami).</summary>
    private async Task BaslatAsync(IKapamaOrtami? ortam = null, bool disOnay = false)
    {
        // Port 0 lets each host take any free port; the environment is set to Production
        // explicitly rather than left to the default.
        var b = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = "Production" });
        b.WebHost.UseUrls("http://127.0.0.1:0");
        b.Logging.ClearProviders();
        // The database name is BT_ plus the first 12 hex characters of a new GUID, so each host
        // gets empty tables.
        b.Configuration["ConnectionStrings:Ajan"] = o.Sql.Sunucu.BaglantiDizesi("BT_" + Guid.NewGuid().ToString("N")[..12]);
        b.Configuration["ErpLicensing:ServerUrl"] = o.Adres;
        // All four licence file paths point under the temp root, so no licence state carries over
        // between tests.
        foreach (var (k, v) in new[] { ("CacheFile", "onbellek"), ("RevokedFile", "iptal"), ("OfflineLicenseFile", "cevrimdisi"), ("InstallationFile", "kimlik") })
            b.Configuration["ErpLicensing:" + k] = Path.Combine(_kok, "lisans", v);
        // The table prefix BT set here must match the prefix given to both schema registrations
        // below; the automatic updater is switched off.
        b.AddErpAjan(s =>
        {
            (s.UrunKodu, s.UrunAdi, s.ServisAdi, s.TabloOneki, s.VeriKlasoru) = ("BORCTAKIP", "BorcTakip", "ERP BorcTakip", "BT", _kok);
            s.OtomatikGuncelleyici = false;
        });
        var sv = b.Services;
        sv.AddAjanSemasi(TanimDeposu.Semasi("BT"));
        sv.AddAjanSemasi(SqlKapamaCalismaDeposu.Semasi("BT"));
        sv.AddSingleton<TanimDeposu>();
        sv.AddSingleton<ITanimOkuyucu>(sp => sp.GetRequiredService<TanimDeposu>());
        sv.AddSingleton<IKapamaCalismaDeposu, SqlKapamaCalismaDeposu>();
        sv.AddErpLogoLobjects("borctakip");
        // With no environment given, the SQL-backed LogoKapamaOrtami is registered; a given
        // instance is registered as the singleton, so the test and the job share the same object
        // and its rows.
        if (ortam is null) sv.AddSingleton<IKapamaOrtami, LogoKapamaOrtami>();
        else sv.AddSingleton(ortam);
        // External approval points the approval client at the shared server with the same product
        // key and registers ErpOnayDisKanali as the channel runs are sent through.
        if (disOnay)
        {
            foreach (var (k, v) in new[] { ("Mod", "LogoSurec"), ("TabanAdres", o.Adres), ("Urun", "borctakip"), ("UrunSirri", "urun-sirri") })
                b.Configuration["ErpOnay:" + k] = v;
            sv.AddErpOnayIstemcisi(b.Configuration);
            sv.AddSingleton<IDisOnayKanali, ErpOnayDisKanali>();
        }
        sv.AddAjanIsi<BorcKapamaIsi>();
        _app = b.Build();
        await _app.StartAsync();
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
        // Only IOException is ignored here.
        try { Directory.Delete(_kok, true); } catch (IOException) { }
    }

    /// <summary>
    /// Saving must return no validation messages; the same definition is returned so the caller can
    /// use its Id.
    /// </summary>
    private async Task<KapamaTanimi> TanimAsync(KapamaTanimi t)
    {
        Assert.Empty(await Al<TanimDeposu>().KaydetAsync(t, "test"));
        return t;
    }

    /// <summary>
    /// Runs the job by its code as a manual trigger under a fixed user name, passing the id under
    /// the given parameter name; a second parameter is added only when ek is given.
    /// </summary>
    private Task<CalismaKaydi> CalistirAsync(string ad, Guid id, string? ek = null, string? ekDeger = null)
    {
        var p = new Dictionary<string, string> { [ad] = id.ToString() };
        if (ek != null) p[ek] = ekDeger!;
        return Al<AjanCalistirici>().CalistirAsync(BorcKapamaIsi.IsKodu, Tetik.Elle, "ayse", p);
    }

    /// <summary>
    /// Builds a definition on the demo environment's firm and period with a Joker-type account code
    /// pattern and the given mode.
    /// </summary>
    private static KapamaTanimi Demo(UygulamaKipi kip, string ad = "Demo") => new()
    {
        Ad = ad, Firma = DemoKapamaOrtami.Firma, Donem = DemoKapamaOrtami.Donem,
        CariKoduTipi = CariKoduTipi.Joker, CariKodu = "120.0?.00*", Uygulama = kip,
    };

    /// <summary>Logo veritabanı: şema ve örnek firma 901 / dönem 01 (stubs/SqlSunucu/Logo).</summary>
    private async Task<string> LogoAsync()
    {
        // Each call creates a new database and runs the schema script before the sample-company
        // script from the Logo folder beside the test binaries; the sample rows need the tables to
        // exist first.
        var cs = o.Sql.YeniVeritabani("Logo");
        await using var con = new Microsoft.Data.SqlClient.SqlConnection(cs);
        await con.OpenAsync();
        foreach (var dosya in new[] { "logo-sema.sql", "ornek-firma.sql" })
            await new Microsoft.Data.SqlClient.SqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Logo", dosya)), con).ExecuteNonQueryAsync();
        return cs;
    }

    [Fact]
    public async Task Onizleme_ornek_firmada_plan_ve_rapor_uretir_logoya_yazmaz()
    {
        var cs = await LogoAsync();
        await BaslatAsync();
        var ortam = Al<IKapamaOrtami>();
        var t = await TanimAsync(new KapamaTanimi { Ad = "Örnek", Firma = 901, Donem = 1, Uygulama = UygulamaKipi.YalnizRapor });
        var isi = Al<BorcKapamaIsi>();

        // Logo ayarı yokken iş bağlantı ister.
        Assert.Contains("Logo bağlantısı yapılandırılmamış", (await CalistirAsync(BorcKapamaIsi.P.Tanim, t.Id)).Hata);
        // Only the connection string is set, with the other three values empty; from here on the
        // same definition can reach the sample database.
        await new LogoAyarlari(cs, "", "", "").YazAsync(Al<AjanAyarlari>());
        var logo = await ortam.LogoAsync(default);
        // The sample data holds exactly one firm, with its first period label checked alongside
        // it.
        var firma = Assert.Single(await ortam.FirmalarAsync(logo, default));
        Assert.Equal((901, "ORNEK TICARET A.S.", "01 · 2026"), (firma.No, firma.Ad, firma.Donemler[0].Etiket));

        // Yalnız rapor lisans istemez; yeni aday var.
        Assert.True(await isi.YeniAdayVarMiAsync(t, default));
        // Report-only mode runs without a licence and plans two accounts with 1,400 to close in
        // total.
        var k = await CalistirAsync(BorcKapamaIsi.P.Tanim, t.Id);
        Assert.Equal("Basarili", k.Durum);
        var c = (await Al<IKapamaCalismaDeposu>().GetirAsync(k.Id))!;
        Assert.Equal((CalismaDurumu.Onizleme, 2, 1_400m), (c.Durum, c.CariSayisi, c.KapanacakToplam));
        var plan = (await Al<IKapamaCalismaDeposu>().VeriAsync(k.Id))!.Plan;
        // Account 120.004 is recorded as skipped in the stored plan rather than dropped silently.
        Assert.Contains(plan.Atlananlar, a => a.CariKodu == "120.004");
        // The run's archive folder holds the HTML report and at least one Excel file.
        var html = Encoding.UTF8.GetString(Al<CalismaArsivi>().Oku(k.ArsivKlasoru!, "rapor.html")!);
        Assert.Contains("Önizleme (kapanacak)", html);
        Assert.Contains("Akin Gida Ltd. Sti.", html);
        Assert.Contains(Al<CalismaArsivi>().Dosyalar(k.ArsivKlasoru!), d => d.EndsWith(".xlsx"));
        // Aynı plan ikinci kez aday sayılmaz; Logo'ya hiçbir şey yazılmadı.
        Assert.False(await isi.YeniAdayVarMiAsync(t, default));
        // Total PAID is still the 100 the sample data starts with, so the preview wrote nothing.
        Assert.Equal(100d, await new AjanSql(new SabitBaglanti(cs)).TekDegerAsync<double>("SELECT SUM(PAID) FROM LG_901_01_PAYTRANS", default));

        // Olmayan dönem: adaylar okunamaz, hata kaydı.
        var yanlis = await TanimAsync(t with { Id = Guid.NewGuid(), Ad = "Yanlış dönem", Donem = 2 });
        // Period 2 is not in the sample data, so reading candidates fails and the run records that
        // error.
        Assert.Contains("Logo'dan aday hareketler okunamadı", (await CalistirAsync(BorcKapamaIsi.P.Tanim, yanlis.Id)).Hata);
    }

    [Fact]
    public async Task Demo_ortami_onay_lisanssiz_reddedilir_kapinin_ardinda_uygulanir_ve_geri_alinir()
    {
        var demo = new DemoKapamaOrtami();
        // Sifirla resets the demo rows and ilk keeps a snapshot for later equality checks.
        demo.Sifirla();
        var ilk = demo.Satirlar();
        await BaslatAsync(demo);
        var t = await TanimAsync(Demo(UygulamaKipi.OnayBekle));

        // Onaya sunma: plan kaydedilir, Logo'ya dokunulmaz.
        var sunum = await CalistirAsync(BorcKapamaIsi.P.Tanim, t.Id);
        // Submitting for approval ends as a warning: five accounts planned and the rows unchanged.
        Assert.Equal("Uyari", sunum.Durum);
        var depo = Al<IKapamaCalismaDeposu>();
        var c = (await depo.GetirAsync(sunum.Id))!;
        Assert.Equal(CalismaDurumu.OnayBekliyor, c.Durum);
        Assert.Equal(5, c.CariSayisi);
        Assert.Equal(ilk, demo.Satirlar());

        // Onay: lisans sunucusu reddeder; iş yazmaz, çalışma onay beklemeye devam eder.
        var onay = await CalistirAsync(BorcKapamaIsi.P.Onay, c.Id);
        // Approval needs a licence; the refusal carries the job's error code and the run keeps
        // waiting.
        Assert.Equal("Hata", onay.Durum);
        Assert.Contains("BORCTAKIP.KAPAMA.001", onay.Hata);
        Assert.Equal(CalismaDurumu.OnayBekliyor, (await depo.GetirAsync(c.Id))!.Durum);
        // Direct-close mode fails at the same gate, and the rows still match the snapshot.
        var dogrudan = await TanimAsync(Demo(UygulamaKipi.DogrudanKapat, "Doğrudan"));
        Assert.Equal("Hata", (await CalistirAsync(BorcKapamaIsi.P.Tanim, dogrudan.Id)).Durum);
        Assert.Equal(ilk, demo.Satirlar());

        // Kapının ardındaki kod: kilit, planın parmak izi, uygulama, sonucun saklanması, geri alma.
        var logo = await demo.LogoAsync(default);
        // The lock is per definition: a second request while the first is held returns null.
        await using (var kilit = await demo.KilitAsync(logo, t, default))
        {
            Assert.Null(await demo.KilitAsync(logo, t, default));
            // Replanning from unchanged rows gives the fingerprint stored at submission.
            var plan = FifoPlanlayici.Planla(await demo.AdaylarAsync(logo, t, default), t.DovizAyrimi);
            Assert.Equal(c.ParmakIzi, PlanParmakIzi.Hesapla(plan));
            var sonuc = await BorcKapamaUygulayici.UygulaAsync(plan, t.Firma, t.Donem, demo.Kapatici(logo, t),
                new UygulamaSecenekleri(), demo.Goruntu(logo, t), default);
            Assert.False(sonuc.Durduruldu);
            Assert.Equal(6, sonuc.KapananSatir);
            // Saving the run as applied, together with the stored result, gives the job's undo
            // step its input.
            await depo.KaydetAsync(c with { Durum = CalismaDurumu.Uygulandi }, new KapamaCalismaVerisi(plan, SaklanacakSonuc.Olustur(sonuc), null));
        }
        // 120.01.001: 15.000 alacak 12.000 ve 8.500 borcun 3.000'ini kapatır.
        Assert.Equal([0m, 5_500m, 4_250m, 0m], demo.Satirlar().Where(s => s.CariRef == 1).Select(s => s.Acik));
        // Logo değişti: yeni planın parmak izi onaylanandan farklı (iş bunu PlanDegisti yapar).
        var yeniPlan = FifoPlanlayici.Planla(await demo.AdaylarAsync(logo, t, default), t.DovizAyrimi);
        // After applying, the candidates differ, so a new plan no longer matches the approved
        // fingerprint.
        Assert.NotEqual(c.ParmakIzi, PlanParmakIzi.Hesapla(yeniPlan));

        // The undo below uses the result as read back from the repository, not the in-memory one.
        var saklanan = (await depo.VeriAsync(c.Id))!.UygulamaSonucu()!;
        var geri = await BorcKapamaGeriAlici.GeriAlAsync(saklanan, t.Firma, t.Donem, demo.Kapatici(logo, t), demo.Goruntu(logo, t), default);
        Assert.All(geri.Cariler, x => Assert.Equal(GeriAlmaDurumu.GeriAlindi, x.Durum));
        // Undo sets every affected account back, and the rows equal the original snapshot again.
        Assert.Equal(ilk, demo.Satirlar());

        // İki alacak aynı borcu kapatır; ilkinin geri alınması yalnız kendi payını geri verir.
        var yazici = demo.Kapatici(logo, t);
        // Credit rows (Isaret 1) of account ref 6; each is closed against the same debit.
        var alacaklar = ilk.Where(s => s.CariRef == 6 && s.Isaret == 1).Select(s => s.Ref).ToList();
        foreach (var r in alacaklar) await yazici.KapatAsync(r, default, default, new LogoPaytransBeklenen(), default);
        await yazici.GeriAlAsync(alacaklar[0], new LogoPaytransBeklenen(), default);
        // After undoing the first credit, the debit keeps only the second credit's share, 7,500
        // paid.
        Assert.Equal(7_500m, demo.Satirlar().Single(s => s.CariRef == 6 && s.Isaret == 0).Odenen);

        // Geri alma işi de lisanssız yazmaz.
        var geriIs = await CalistirAsync(BorcKapamaIsi.P.GeriAl, c.Id);
        // Undo through the job is refused without a licence as well.
        Assert.Contains("lisans", geriIs.Hata);
    }

    /// <summary>Lisans kapısının arkasından worker'a doğrudan giden çağırıcı; ilk çağrıda worker'ı açıp girişi yapar.</summary>
    private sealed class DogrudanWorker : ILobjectsCagirici, IAsyncDisposable
    {
        /// <summary>
        /// Created on the first call and logged in once; later calls reuse it and ignore a
        /// different settings argument.
        /// </summary>
        private LobjectsWorker? _w;

        public async Task<JsonElement> CagirAsync(LogoBaglantiAyari a, string metod, object? prm, CancellationToken ct = default)
        {
            if (_w is null)
            {
                _w = await LobjectsWorker.BaslatAsync(LobjectsWorker.YolCoz(a), ct);
                await _w.GirisAsync(a, ct);
            }
            return await _w.CagirAsync(metod, prm, ct);
        }

        /// <summary>
        /// Disposing before any call was made does nothing.
        /// </summary>
        public ValueTask DisposeAsync() => _w?.DisposeAsync() ?? ValueTask.CompletedTask;
    }

    [Fact]
    public async Task Logo_ortami_kapinin_ardinda_gercek_worker_ile_uygular_ve_geri_alir()
    {
        var cs = await LogoAsync();
        // These variables are inherited by the worker process, so they must be set before any
        // worker starts; the collection keeps other worker tests from running at the same time.
        Environment.SetEnvironmentVariable("LOGO_NESNELERI_SQL", cs);
        Environment.SetEnvironmentVariable("Logging__WorkerDirectory", Path.Combine(_kok, "worker"));
        await BaslatAsync();
        // Worker'a girişte giden bağlantı LogoSqlBaglantisi.Dize'den: Encrypt yok, SqlClient TLS ister.
        await new LogoAyarlari(cs, "LOGO", "LOGO", "LP", LogoWorkerTestleri.WorkerYolu).YazAsync(Al<AjanAyarlari>());
        await using var worker = new DogrudanWorker();
        // The environment is built by hand with DogrudanWorker as its caller, so writes go
        // straight to the worker instead of through the licence check.
        var ortam = new LogoKapamaOrtami(Al<AjanAyarlari>(), worker);
        var t = await TanimAsync(new KapamaTanimi { Ad = "Örnek", Firma = 901, Donem = 1, Uygulama = UygulamaKipi.DogrudanKapat });
        var logo = await ortam.LogoAsync(default);
        var sql = new AjanSql(new SabitBaglanti(cs));
        // Sums PAID over all payment rows of firm 901 period 01.
        Task<double> Odenen() => sql.TekDegerAsync<double>("SELECT SUM(PAID) FROM LG_901_01_PAYTRANS", default);

        UygulamaSonucu sonuc;
        var plan = FifoPlanlayici.Planla(await ortam.AdaylarAsync(logo, t, default), t.DovizAyrimi);
        await using (await ortam.KilitAsync(logo, t, default))
            sonuc = await BorcKapamaUygulayici.UygulaAsync(plan, t.Firma, t.Donem, ortam.Kapatici(logo, t),
                new UygulamaSecenekleri(), ortam.Goruntu(logo, t), default);
        Assert.False(sonuc.Durduruldu, sonuc.DurmaNedeni);
        // Three rows are closed in total for the two accounts.
        Assert.Equal(3, sonuc.KapananSatir);
        // Her eşleşme iki tarafın PAID'ini artırır: 100 + 2 x 1.400.
        Assert.Equal(2_900d, await Odenen());

        // Undo uses the in-memory result of this application.
        var geri = await BorcKapamaGeriAlici.GeriAlAsync(sonuc, t.Firma, t.Donem, ortam.Kapatici(logo, t), ortam.Goruntu(logo, t), default);
        // Geri alma ters sırada; 120.002'nin kapanan satırı önceden kısmen ödenmişti (PAID 100), atlanır.
        Assert.Equal([("120.002", GeriAlmaDurumu.Atlandi), ("120.001", GeriAlmaDurumu.GeriAlindi)],
            geri.Cariler.Select(x => (x.Cari.CariKodu, x.Durum)));
        // 2,900 minus 500 means 2,400 was undone for 120.001; the 400 written for 120.002 stays,
        // together with the original 100.
        Assert.Equal(500d, await Odenen());
    }

    [Fact]
    public async Task Dis_onay_sureci_acilir_karar_disaridan_gelir_tanim_pasiflesince_surec_iptal_edilir()
    {
        var demo = new DemoKapamaOrtami();
        demo.Sifirla();
        await BaslatAsync(demo, disOnay: true);
        var t = await TanimAsync(Demo(UygulamaKipi.OnayBekle));
        var isi = Al<BorcKapamaIsi>();
        var depo = Al<IKapamaCalismaDeposu>();

        // Each submission in external-approval mode opens a process and stores its id on the run.
        var c1 = (await depo.GetirAsync((await CalistirAsync(BorcKapamaIsi.P.Tanim, t.Id)).Id))!;
        Assert.NotNull(c1.LogoSurecId);
        // LogoSurec'teki çalışma panelden reddedilemez, elle uygulanamaz; karar dışarıdan gelir.
        Assert.False(await isi.ReddetAsync(c1.Id, "ayse", null));
        Assert.Contains("LogoSurec'te onayda", (await CalistirAsync(BorcKapamaIsi.P.Onay, c1.Id)).Hata);
        Assert.True(await isi.ReddetAsync(c1.Id, "logosurec", "tutar yüksek", disOnay: true));
        Assert.Equal(CalismaDurumu.Reddedildi, (await depo.GetirAsync(c1.Id))!.Durum);
        // A second external rejection returns false because the run is no longer waiting.
        Assert.False(await isi.ReddetAsync(c1.Id, "logosurec", null, disOnay: true));

        // Tanım pasifleşince bekleyen onay düşer ve dış süreç iptal edilir.
        var c2 = (await depo.GetirAsync((await CalistirAsync(BorcKapamaIsi.P.Tanim, t.Id)).Id))!;
        // A new submission opens a separate process.
        Assert.NotEqual(c1.LogoSurecId, c2.LogoSurecId);
        await TanimAsync(t with { Aktif = false });
        // After the definition is saved as inactive, one pass over waiting approvals rejects the
        // single run left.
        Assert.Equal(1, await isi.BekleyenOnaylariDuzenleAsync(default));
        Assert.Equal(CalismaDurumu.Reddedildi, (await depo.GetirAsync(c2.Id))!.Durum);
        // A separate client built from the host's configuration asks the server directly,
        // confirming the process was cancelled there.
        var istemci = new ServiceCollection().AddLogging().AddErpOnayIstemcisi(_app!.Configuration)
            .BuildServiceProvider().GetRequiredService<IErpOnayIstemcisi>();
        Assert.Equal("iptal", (await istemci.DurumAsync(c2.LogoSurecId!.Value)).Durum);
    }

    [Fact]
    public async Task Tanim_deposu_gidis_donus_ayni_ad_reddi_ve_silme()
    {
        await BaslatAsync(new DemoKapamaOrtami());
        var d = Al<TanimDeposu>();
        // The name has surrounding spaces, and the automatic trigger and special-code map must
        // survive the round trip; the name comes back trimmed.
        var t = await TanimAsync(Demo(UygulamaKipi.OnayBekle, "  Tahsilat  ") with { Tetikleme = Tetikleme.Otomatik, OzelKodlar = new Dictionary<int, IReadOnlyList<string>> { [2] = ["A"] } });

        var okunan = (await d.GetirAsync(t.Id))!;
        Assert.Equal("Tahsilat", okunan.Ad);
        Assert.Equal((UygulamaKipi.OnayBekle, Tetikleme.Otomatik, "A"), (okunan.Uygulama, okunan.Tetikleme, okunan.OzelKodlar[2][0]));
        // Kip adıyla saklanır.
        Assert.Contains("\"OnayBekle\"", await Al<AjanSql>().TekDegerAsync<string>("SELECT Veri FROM dbo.BT_Tanim WHERE Id = @id", default, ("@id", t.Id)));

        // A name that differs from an existing one only by case is rejected with one message.
        Assert.Single(await d.KaydetAsync(Demo(UygulamaKipi.YalnizRapor, "tahsilat"), "test"));
        // A definition with only a name gets two messages.
        Assert.Equal(2, (await d.KaydetAsync(new KapamaTanimi { Ad = "Boş" }, "test")).Count);

        // Deleting hides the definition from GetirAsync and ListeAsync, while
        // GetirSilinenDahilAsync still returns it, and its name can be used again.
        await d.SilAsync(t.Id, "test");
        Assert.Null(await d.GetirAsync(t.Id));
        Assert.Equal("Tahsilat", (await d.GetirSilinenDahilAsync(t.Id))!.Ad);
        Assert.Empty(await d.ListeAsync());
        Assert.Empty(await d.KaydetAsync(Demo(UygulamaKipi.YalnizRapor, "Tahsilat"), "test"));
    }

    [Fact]
    public void Rapor_html_kacar_ve_unvani_maskeler()
    {
        var gun = new DateTime(2026, 1, 5);
        // Both rows share an account code and title containing angle brackets, so escaping can be
        // checked; dates move one day per ref.
        PaytransSatiri Satir(long r, int isaret, decimal tutar) =>
            new(r, 7, "120.<9>", "Ali Veli <Ltd.> A.Ş.", isaret, gun.AddDays(r), gun.AddDays(r), tutar, 0, 0, 5, isaret == 0 ? 8 : 1, r);
        var plan = FifoPlanlayici.Planla([Satir(1, 0, 100m), Satir(2, 1, 60m)], true);
        var t = new KapamaTanimi { Ad = "<script>x</script>", Firma = 1, Donem = 1, UnvanMaskele = true };
        var c = new KapamaCalismasi { Id = Guid.NewGuid(), Firma = 1, Donem = 1, Olusturma = DateTimeOffset.Now };

        // The HTML must escape the definition name, account code, note and title. With masking on,
        // each word of the title keeps its first letter and the rest becomes stars, as in "A**
        // V*** &lt;Ltd.&gt; A.Ş.", and amounts use a comma decimal separator.
        var html = KapamaRaporHtml.Olustur(t, c, KapamaRaporu.OnizlemeOlustur(plan), "Önizleme", "not & \"tırnak\"");
        Assert.DoesNotContain("<script>", html);
        Assert.Contains("&lt;script&gt;", html);
        Assert.Contains("120.&lt;9&gt;", html);
        Assert.Contains("not &amp; &quot;tırnak&quot;", html);
        Assert.Contains("A** V*** &lt;Ltd.&gt; A.Ş.", html);
        Assert.DoesNotContain("Veli", html);
        Assert.Contains("60,00", html);
        // A null title stays null, and with masking off the title is returned unchanged.
        Assert.Null(UnvanMaskesi.Maskele(null));
        Assert.Equal("Ali Veli", UnvanMaskesi.Uygula("Ali Veli", false));
    }
}
