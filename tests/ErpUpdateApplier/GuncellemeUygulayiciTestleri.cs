/*
 * Tests the update applier end to end. A local update server signs its responses with a fresh
 * P-256 key, and a per-test service runs a python3 http.server over the install folder, so its
 * healthz file is the health check. sc.exe and robocopy.exe come from stubs/bin on PATH. Each test
 * installs 1.0.0 with Kur, optionally publishes a 1.1.0 zip, runs Uygulayici and checks files,
 * service state and the notifications file. The last test runs the built applier program and
 * checks its exit codes.
 */
using BorcTakip.Tests.Ortak;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using Erp.Licensing.Client;
using Erp.Update.Applier;
using Erp.Update.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Sunucular;
using Xunit;

namespace BorcTakip.Tests.ErpUpdateApplier;

/// <summary>
/// Güncelleme sunucusunun yerine geçeni 127.0.0.1'de, stubs/bin (sc.exe, robocopy.exe) PATH'te. Cihaz kimliği
/// lisanstan gelir; lisans sunucusu reddettiği için testler kimliği doğrudan vererek kapının arkasından başlar.
/// </summary>
public sealed class GuncellemeOrtami : IAsyncLifetime
{
    public const string Kid = "guncelleme-test";
    /// <summary>
    /// A fresh temp folder holds the packages, notifications, license cache, sc state and every
    /// test's install and work folders; DisposeAsync deletes it.
    /// </summary>
    public string Kok { get; } = Directory.CreateTempSubdirectory("guncelleme-").FullName;
    public string Paketler => Path.Combine(Kok, "paketler");
    public string Bildirimler => Path.Combine(Kok, "bildirimler.jsonl");
    public string Adres { get; } = $"http://127.0.0.1:{Ag.BosPort()}";
    public string AcikAnahtar { get; }
    /// <summary>Programın kendi çıktı klasöründeki uygulayıcı (testlerinkiyle aynı yapılandırma).</summary>
    public string Uygulayici { get; }
    private readonly string _ozelAnahtar;
    private WebApplication _app = null!;

    public GuncellemeOrtami()
    {
        // The private key goes to the server for signing and the public key goes into the client
        // options, so signatures verify only with this pair.
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        (_ozelAnahtar, AcikAnahtar) = (ec.ExportPkcs8PrivateKeyPem(), ec.ExportSubjectPublicKeyInfoPem());
        // Walks up from the test output folder until a folder containing stubs/bin is found, and
        // uses it as the root for the stubs and the applier program.
        var kok = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(kok!.FullName, "stubs", "bin"))) kok = kok.Parent;
        // Mirrors the tests' output path under Erp.Update.Applier: if tests build to
        // root/tests/bin/Debug, the program is
        // root/Erp.Update.Applier/bin/Debug/Erp.Update.Applier.
        Uygulayici = Path.Combine(kok.FullName, "Erp.Update.Applier",
            Path.GetRelativePath(Path.Combine(kok.FullName, "tests"), AppContext.BaseDirectory), "Erp.Update.Applier");
        // Putting the stub folder first on PATH makes sc.exe and robocopy.exe resolve there;
        // SC_DURUM_KLASORU points at Kok/sc.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(kok.FullName, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("SC_DURUM_KLASORU", Path.Combine(Kok, "sc"));
    }

    public async Task InitializeAsync()
    {
        _app = await Ag.SunucuBaslatAsync(Adres, new()
        {
            ["GuncellemeSunucusu:Klasor"] = Paketler, ["GuncellemeSunucusu:Kid"] = Kid,
            ["GuncellemeSunucusu:OzelAnahtar"] = _ozelAnahtar, ["GuncellemeSunucusu:BildirimDosyasi"] = Bildirimler,
        }, a => a.MapGuncellemeSunucusu());
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(Kok, true);
    }

    /// <summary>
    /// acikAnahtar replaces the trusted public key under the same Kid, which is how a test makes
    /// the signature check fail.
    /// </summary>
    public ErpUpdateOptions Secenekler(string? acikAnahtar = null) => new()
    {
        ServerUrl = Adres, ApiKey = "anahtar", ProductCode = "BORCTAKIP", CacheFile = Path.Combine(Kok, "lisans-onbellek"),
        RevokedFile = Path.Combine(Kok, "iptal"), PublicKeys = [new ObtaZaPublicKey { Kid = Kid, Pem = acikAnahtar ?? AcikAnahtar }],
    };
}

public class GuncellemeUygulayiciTestleri(GuncellemeOrtami o) : IClassFixture<GuncellemeOrtami>, IDisposable
{
    private sealed class SabitKimlik(DeviceCredentials? kimlik) : ICihazKimligiKaynagi
    {
        public DeviceCredentials? Oku() => kimlik;
    }

    private static readonly DeviceCredentials Kimlik = new(7, 11, "cihaz-sirri");
    /// <summary>
    /// A unique name per test instance keeps each test's service, folders and mutex name apart.
    /// </summary>
    private readonly string _servis = "erp-test-" + Guid.NewGuid().ToString("N")[..8];
    private string Hedef => Path.Combine(o.Kok, _servis);
    private string Calisma => Hedef + "-calisma";
    private readonly int _port = Ag.BosPort();

    /// <summary>
    /// Each test instance deletes its own service after the test.
    /// </summary>
    public void Dispose() => Sc("delete", _servis);

    private static string Sc(params string[] a) => SurecKosucu.Calistir("sc.exe", a, TimeSpan.FromSeconds(30)).Cikti;

    /// <summary>Sürümü dosya meta verisinden okunan uygulama derlemesi.</summary>
    private static byte[] Uygulama(Version surum)
    {
        var ab = new PersistedAssemblyBuilder(new AssemblyName("Uygulama") { Version = surum }, typeof(object).Assembly);
        ab.DefineDynamicModule("Uygulama");
        using var m = new MemoryStream();
        ab.Save(m);
        return m.ToArray();
    }

    private static string Saglik(string surum, string durum = "ok") =>
        $$"""{"urun":"BORCTAKIP","surum":"{{surum}}","durum":"{{durum}}","veritabani":"ok"}""";

    /// <summary>1.0.0 kurulu ve servis (hedef klasörü sunan bir HTTP süreci) çalışıyor; sunucuda verilen paket var.</summary>
    private Uygulayici Kur(string? paketSaglik, string? acikAnahtar = null)
    {
        Directory.CreateDirectory(Hedef);
        // The installed 1.0.0 state is an assembly whose file version is read, a healthz reporting
        // 1.0.0, and eski.txt, which a successful update must remove.
        File.WriteAllBytes(Path.Combine(Hedef, "Uygulama.dll"), Uygulama(new Version(1, 0, 0, 0)));
        File.WriteAllText(Path.Combine(Hedef, "healthz"), Saglik("1.0.0"));
        File.WriteAllText(Path.Combine(Hedef, "eski.txt"), "eski");
        // The service serves Hedef over HTTP, so healthz answers with whichever file is installed
        // at that moment.
        Sc("create", _servis, "binPath=", $"python3 -m http.server {_port} --bind 127.0.0.1 --directory {Hedef}");
        Sc("start", _servis);
        // The package folder is shared by the class and is reset here, so only this test's
        // 1.1.0.zip is offered.
        if (Directory.Exists(o.Paketler)) Directory.Delete(o.Paketler, true);
        Directory.CreateDirectory(o.Paketler);
        if (paketSaglik is not null)
        {
            using var zip = ZipFile.Open(Path.Combine(o.Paketler, "1.1.0.zip"), ZipArchiveMode.Create);
            using (var s = zip.CreateEntry("Uygulama.dll").Open()) s.Write(Uygulama(new Version(1, 1, 0, 0)));
            using (var w = new StreamWriter(zip.CreateEntry("healthz").Open())) w.Write(paketSaglik);
            using (var w = new StreamWriter(zip.CreateEntry("yeni.txt").Open())) w.Write("yeni");
        }
        var ayar = new UygulayiciAyarlari
        {
            HedefKlasor = Hedef, ServisAdi = _servis, UygulamaExe = "Uygulama.dll", CalismaKlasoru = Calisma,
            SaglikAdresi = $"http://127.0.0.1:{_port}/healthz", SaglikBeklemeSn = 5, SaglikAralikSn = 1, ServisBeklemeSn = 5,
        };
        var h = new ServiceCollection().AddLogging();
        h.AddSingleton<ICihazKimligiKaynagi>(new SabitKimlik(Kimlik));
        h.AddErpUpdate(o.Secenekler(acikAnahtar)).AddSingleton(ayar).AddSingleton<IServisDenetimi, ServisDenetimi>();
        PaketAkisi.Kaydet(h).AddSingleton<Uygulayici>();
        return h.BuildServiceProvider().GetRequiredService<Uygulayici>();
    }

    private string Oku(string ad) => File.Exists(Path.Combine(Hedef, ad)) ? File.ReadAllText(Path.Combine(Hedef, ad)) : "";
    private string[] Bildirimler() => File.Exists(o.Bildirimler) ? File.ReadAllLines(o.Bildirimler) : [];

    [Fact]
    public async Task Guncelleme_yoksa_hicbir_sey_degismez()
    {
        var u = Kur(paketSaglik: null);
        Assert.Equal(UygulamaSonucu.YapilacakYok, await u.CalistirAsync());
        Assert.Equal("eski", Oku("eski.txt"));
        Assert.Equal(ServisDurumu.Calisiyor, new ServisDenetimi().Durum(_servis));
    }

    [Fact]
    public async Task Saglik_gecen_guncelleme_dosyalari_degistirir_ve_bildirilir()
    {
        var u = Kur(Saglik("1.1.0"));
        // The new package replaces the folder contents: yeni.txt appears, eski.txt is gone and the
        // assembly version is 1.1.0.0.
        Assert.Equal(UygulamaSonucu.Uygulandi, await u.CalistirAsync());
        Assert.Equal("yeni", Oku("yeni.txt"));
        Assert.False(File.Exists(Path.Combine(Hedef, "eski.txt")));
        Assert.Equal("1.1.0.0", SurumOkuyucu.DosyaSurumu(Path.Combine(Hedef, "Uygulama.dll")));
        Assert.Contains(Bildirimler(), b => b.Contains("\"kind\":\"Applied\"") && b.Contains("\"toVersion\":\"1.1.0\""));
        // Kurulu sürüm artık en yenisi: ikinci koşu bir şey yapmaz.
        Assert.Equal(UygulamaSonucu.YapilacakYok, await u.CalistirAsync());
    }

    [Fact]
    public async Task Saglik_kapisi_gecmezse_eski_dosyalar_geri_gelir()
    {
        // The package's own healthz reports db-hata, so the health check fails once the package is
        // installed.
        var u = Kur(Saglik("1.1.0", durum: "db-hata"));
        Assert.Equal(UygulamaSonucu.GeriAlindi, await u.CalistirAsync());
        // Rollback restores the 1.0.0 files and the running service, records RolledBack with
        // reason healthz_status_db-hata, and leaves files in Calisma/karantina.
        Assert.Equal("eski", Oku("eski.txt"));
        Assert.False(File.Exists(Path.Combine(Hedef, "yeni.txt")));
        Assert.Contains("\"surum\":\"1.0.0\"", Oku("healthz"));
        Assert.Equal(ServisDurumu.Calisiyor, new ServisDenetimi().Durum(_servis));
        Assert.Contains(Bildirimler(), b => b.Contains("\"kind\":\"RolledBack\"") && b.Contains("healthz_status_db-hata"));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(Calisma, "karantina")));
    }

    [Fact]
    public async Task Imzasi_tutmayan_yanit_reddedilir_ve_dosyalara_dokunulmaz()
    {
        using var baska = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var u = Kur(Saglik("1.1.0"), acikAnahtar: baska.ExportSubjectPublicKeyInfoPem());
        // The response signature does not match the trusted key, so the run ends in Hata before
        // any download folder is created.
        Assert.Equal(UygulamaSonucu.Hata, await u.CalistirAsync());
        Assert.Equal("eski", Oku("eski.txt"));
        Assert.False(Directory.Exists(Path.Combine(Calisma, "indirme")));

        var istemci = new GuncellemeIstemcisi(new HttpClient(), o.Secenekler(baska.ExportSubjectPublicKeyInfoPem()));
        // The client on its own throws LicenseProtocolException for the same mismatch.
        await Assert.ThrowsAsync<LicenseProtocolException>(() => istemci.KontrolEtAsync(Kimlik, "1.0.0"));
    }

    /// <summary>Programı kurulum adımının çağırdığı gibi çalıştırır; çıkış kodu sözleşmedir.</summary>
    private int Program(string ayarDosyasi)
    {
        using var p = Process.Start(new ProcessStartInfo(o.Uygulayici, ["--ayar", ayarDosyasi])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }

    [Fact]
    public void Program_cikis_kodlari_ayar_yok_baska_ornek_kimlik_yok()
    {
        // Exit code 1 is returned both for a missing settings file and for a file whose numeric
        // field holds text.
        Assert.Equal(1, Program(Path.Combine(o.Kok, "yok.json")));
        var bozuk = Hedef + "-bozuk.json";
        File.WriteAllText(bozuk, """{"Uygulayici":{"SaglikBeklemeSn":"iki"}}""");
        Assert.Equal(1, Program(bozuk));

        var ayar = Hedef + "-ayar.json";
        File.WriteAllText(ayar, System.Text.Json.JsonSerializer.Serialize(new
        {
            Uygulayici = new { HedefKlasor = Hedef, ServisAdi = _servis, UygulamaExe = "Uygulama.dll", CalismaKlasoru = Calisma },
            ErpUpdate = o.Secenekler(),
        }));
        // Lisans önbelleği yok: kimlik yok.
        Assert.Equal(6, Program(ayar));

        // Aynı servis için başka bir koşu kilidi tutuyor.
        using (var kilit = new Mutex(true, @"Global\ErpUpdate-" + _servis.Replace('-', '_'), out var alindi))
        {
            // alindi confirms this test owns the named mutex for the service, with dashes turned
            // into underscores. While it is held the program exits with 2, and the mutex is
            // released before disposal because this thread owns it.
            Assert.True(alindi);
            Assert.Equal(2, Program(ayar));
            kilit.ReleaseMutex();
        }
    }
}
