/*
 * Tests the licensing client at four levels: the gate against a server that refuses every call,
 * and the HTTP client's mapping of responses to exception types. It also tests the SafetyValve
 * decision fed with facts directly, and the file stores together with the offline request builder.
 * Every request goes through Sunucu, whose handler never touches the network and records path,
 * body and X-Api-Key in _istekler. Each test instance owns a temp folder that all option file
 * paths point into and that Dispose deletes. Time-dependent tests drive a FakeTimeProvider
 * starting at T0.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Erp.Licensing.Client;
using Erp.Licensing.Client.Cache;
using Erp.Licensing.Client.Gate;
using Microsoft.Extensions.Time.Testing;
using ObtaZa.Core.Api;
using ObtaZa.Core.Crypto;
using Xunit;

namespace BorcTakip.Tests.ErpLicensingClient;

/// <summary>
/// Lisans istemcisi reddeden sunucuya karşı; kapının diğer dalları imza denetiminin arkasından,
/// karar koduna olgular verilerek sınanır. Hiçbir testte istemcinin güvendiği bir anahtar yoktur.
/// </summary>
public class LisansIstemciTestleri : IDisposable
{
    private static readonly DateTimeOffset T0 = new(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);
    private readonly string _klasor = Directory.CreateTempSubdirectory("lisans-").FullName;
    /// <summary>
    /// A concurrent queue is used because gate retries record requests from background work while
    /// the test thread polls Count.
    /// </summary>
    private readonly ConcurrentQueue<(string Yol, string Govde, string? Anahtar)> _istekler = new();
    private readonly MachineSecretProtector _koruma = new("test-makinesi");
    private static readonly FingerprintInfo Pc1 = FingerprintInfo.From(new FingerprintParts("PC1", "cpu", "mac"));

    public void Dispose() => Directory.Delete(_klasor, true);

    private sealed class Isleyici(Func<HttpRequestMessage, HttpResponseMessage> yanit) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct) => Task.FromResult(yanit(r));
    }

    private HttpClient Sunucu(Func<HttpRequestMessage, HttpResponseMessage> yanit) => new(new Isleyici(r =>
    {
        _istekler.Enqueue((r.RequestUri!.AbsolutePath, r.Content?.ReadAsStringAsync().Result ?? "",
            r.Headers.TryGetValues("X-Api-Key", out var a) ? a.Single() : null));
        return yanit(r);
    }));

    private static HttpResponseMessage Yanit(HttpStatusCode kod, string govde) =>
        new(kod) { Content = new StringContent(govde, Encoding.UTF8, "application/json") };

    private static HttpResponseMessage Red(HttpRequestMessage _) =>
        Yanit(HttpStatusCode.Forbidden, """{"error":"license_refused","field":null,"scope":"activate"}""");

    /// <summary>
    /// An empty API key switches on automatic enrollment, so default options enroll, while
    /// Secenekler("anahtar") activates with a key.
    /// </summary>
    private ErpLicensingOptions Secenekler(string apiKey = "") => new()
    {
        ServerUrl = "http://127.0.0.1:9/", ProductCode = "BORC", LicenseKey = "ERPL-AAAA-BBBB-CCCC-DDDD", ApiKey = apiKey,
        AutomaticEnrollment = apiKey.Length == 0, CacheFile = Path.Combine(_klasor, "onbellek"),
        RevokedFile = Path.Combine(_klasor, "iptal"), OfflineLicenseFile = Path.Combine(_klasor, "cevrimdisi.obtaza"),
        InstallationFile = Path.Combine(_klasor, "kimlik"),
    };

    private LicenseGate Kapi(ErpLicensingOptions o, IObtaZaClient istemci, TimeProvider saat) =>
        new(istemci, o, new FileLicenseCache(o, _koruma), new FileOfflineStore(o, null, Pc1, saat), null, saat,
            new FileRevokedKidStore(o, _koruma));

    /// <summary>
    /// Polls for up to 100 × 50 ms = 5 s, then waits another 300 ms so any further request from the
    /// same step can show up before the next count check.
    /// </summary>
    private static async Task Bekle(Func<bool> kosul)
    {
        for (var i = 0; i < 100 && !kosul(); i++) await Task.Delay(50);
        Assert.True(kosul());
        await Task.Delay(300);
    }

    [Fact]
    public async Task Taze_kurulum_reddedilince_lisans_yok_kalir_ve_geri_cekilerek_yeniden_dener()
    {
        var saat = new FakeTimeProvider(T0);
        var o = Secenekler();
        await using var kapi = Kapi(o, new ObtaZaClient(Sunucu(Red), o, clock: saat), saat);
        var olaylar = new List<LicenseState>();
        kapi.StateChanged += (_, d) => olaylar.Add(d.State);

        // The first read starts enrollment in the background. Bekle waits for that single request
        // before the state is read again.
        await kapi.GetStateAsync();
        await Bekle(() => _istekler.Count == 1);
        var durum = await kapi.GetStateAsync();
        Assert.Equal(LicenseState.NotFound, durum.State);
        Assert.False(durum.Allowed);
        Assert.Contains("license_refused", durum.Reason);
        await Assert.ThrowsAsync<LicenseGateException>(() => kapi.RequireAsync("BORC"));

        // 1. hatadan sonra 30-36 sn, 2. hatadan sonra 48-72 sn beklenir.
        saat.Advance(TimeSpan.FromSeconds(29));
        // This is a real-time pause so pending timer work can run. At 29 s no retry can have
        // fired, since the earliest is 30 s. Another 8 s makes 37, past the 36 s maximum, so the
        // second request must arrive.
        await Task.Delay(300);
        Assert.Single(_istekler);
        saat.Advance(TimeSpan.FromSeconds(8));
        await Bekle(() => _istekler.Count == 2);
        // Measured from the second failure, 47 s is below the 48 s minimum. Adding 26 gives 73,
        // past the 72 s maximum, which forces the third attempt.
        saat.Advance(TimeSpan.FromSeconds(47));
        await Task.Delay(300);
        Assert.Equal(2, _istekler.Count);
        saat.Advance(TimeSpan.FromSeconds(26));
        await Bekle(() => _istekler.Count == 3);

        // All three attempts enroll because the options carry no API key. The state event fired
        // once for NotFound despite the repeated failures, and no cache file was written.
        Assert.All(_istekler, i => Assert.Equal("/api/v1/installations/enroll", i.Yol));
        Assert.Equal([LicenseState.NotFound], olaylar);
        Assert.False((await kapi.GetStateAsync()).Allowed);
        Assert.False(File.Exists(o.CacheYolu()));
    }

    [Fact]
    public async Task Kayit_istegi_kurulum_anahtariyla_imzali_ve_kimlik_kalici()
    {
        var o = Secenekler();
        var istemci = new ObtaZaClient(Sunucu(Red), o);
        var ex = await Assert.ThrowsAsync<LicenseApiException>(() => istemci.EnrollAsync());
        // Field reads activate although the body's field is null, so the client falls back to
        // scope. A refusal is not grace-eligible.
        Assert.Equal((403, "license_refused", "activate"), (ex.StatusCode, ex.Error, ex.Field));
        Assert.False(ex.GraceEligible);

        await Assert.ThrowsAsync<LicenseApiException>(() => new ObtaZaClient(Sunucu(Red), o).EnrollAsync());
        var istekler = _istekler.Select(i => Canonical.Deserialize<InstallationEnrollmentRequest>(i.Govde)!).ToArray();
        Assert.All(istekler, i => Assert.True(InstallationProof.Verify(i)));
        // A second client built from the same options reuses the installation id kept in the
        // installation file, and each enrollment body passes InstallationProof.Verify.
        Assert.Equal(istekler[0].InstallationId, istekler[1].InstallationId);
        Assert.Equal("BORC", istekler[0].ProductCode);

        o.AutomaticEnrollment = false;
        // With automatic enrollment off, EnrollAsync fails as a configuration error rather than an
        // API error.
        await Assert.ThrowsAsync<LicenseConfigurationException>(() => new ObtaZaClient(Sunucu(Red), o).EnrollAsync());
    }

    [Fact]
    public async Task Sunucu_yanitlari_hata_turlerine_ayrilir()
    {
        // ThrowsAnyAsync accepts any LicenseException subtype, and each caller then pins the exact
        // type with IsType.
        async Task<LicenseException> Aktive(Func<HttpRequestMessage, HttpResponseMessage> yanit) =>
            await Assert.ThrowsAnyAsync<LicenseException>(() => new ObtaZaClient(Sunucu(yanit), Secenekler("anahtar")).ActivateAsync());

        var red = Assert.IsType<LicenseApiException>(await Aktive(_ => Yanit(HttpStatusCode.Unauthorized, """{"error":"device_auth_invalid","field":"deviceId"}""")));
        Assert.True(red.NeedsReactivation);
        // A non-JSON error body carries no error code, so the client builds one from the status,
        // here http_400.
        Assert.Equal("http_400", Assert.IsType<LicenseApiException>(await Aktive(_ => Yanit(HttpStatusCode.BadRequest, "<html>"))).Error);

        // A 503 status and a thrown HttpRequestException both count as unreachable, and the 503
        // case is grace-eligible.
        var gecici = Assert.IsType<LicenseUnreachableException>(await Aktive(_ => Yanit(HttpStatusCode.ServiceUnavailable, "")));
        Assert.True(gecici.GraceEligible);
        Assert.Equal(503, gecici.StatusCode);
        Assert.IsType<LicenseUnreachableException>(await Aktive(_ => throw new HttpRequestException("bağlantı reddedildi")));

        // A 200 body counts only as a signed envelope. A plain string and an envelope the client
        // cannot verify both end as protocol errors, the latter without grace.
        Assert.IsType<LicenseProtocolException>(await Aktive(_ => Yanit(HttpStatusCode.OK, "imzasız")));
        var zarf = """{"payload":"{\"state\":\"Valid\"}","sig":"AAAA","kid":"bilinmeyen"}""";
        Assert.False(Assert.IsType<LicenseProtocolException>(await Aktive(_ => Yanit(HttpStatusCode.OK, zarf))).GraceEligible);
        Assert.All(_istekler, i => Assert.Equal(("/api/v1/activate", "anahtar"), (i.Yol, i.Anahtar)));
    }

    /// <summary>
    /// The 3600 fits a one-hour freshness window from T0, and graceSaat 0 leaves the 24-hour
    /// default in force.
    /// </summary>
    private static GrantPayload Grant(LicenseState durum = LicenseState.Valid, int graceSaat = 0, DateTimeOffset? bitis = null) =>
        new(1, 2, "Müşteri", "BORC", "Std", [new GrantModule("BORC", null, 5)], T0.AddDays(-30), bitis, new GrantSeats(5, 1),
            durum, 3600, graceSaat, T0, "n");

    private static OfflinePayload Cevrimdisi() =>
        new(1, 2, Pc1.Value, "Müşteri", "BORC", "Std", [new GrantModule("BORC", null)], T0.AddDays(-1), T0.AddDays(60), 5,
            T0.AddDays(-1), T0.AddDays(29), T0.AddDays(-1), "n", Pc1.Parts);

    /// <summary>
    /// Feeds SafetyValve.Decide directly, marking the grant as coming from the cache when one is
    /// given, so decisions are tested without a gate or a running clock.
    /// </summary>
    private static LicenseStatus Karar(GrantPayload? g, DateTimeOffset simdi, bool graceUygun = true, OfflinePayload? c = null,
        bool eslesir = true, DateTimeOffset? sunucuSaati = null) =>
        SafetyValve.Decide(new SafetyValveInput(g, g is null ? LicenseSource.None : LicenseSource.Cache, c, eslesir, simdi, sunucuSaati,
            DefaultGraceHours: 24, GraceEligible: graceUygun));

    [Fact]
    public void Kapi_karari_taze_grace_kilit_ve_cevrimdisi_dallarini_izler()
    {
        var taze = Karar(Grant(), T0.AddMinutes(59));
        // Module checks ignore case, and the limit 5 comes from the grant's module entry.
        Assert.Equal((LicenseState.Valid, true), (taze.State, taze.HasModule("borc")));
        Assert.Equal(5, taze.LimitOf("BORC"));

        // Sunucuya ulaşılamıyor: TTL bitince varsayılan 24 saat grace, sonra kilit.
        var grace = Karar(Grant(), T0.AddHours(13));
        // The grant is fresh until T0+1 h, and grace ends at T0+1 h+24 h = T0+25 h, so at T0+13 h
        // there are 12 h left. With 48 grace hours, T0+40 h is still inside T0+49 h. One second
        // past T0+25 h locks.
        Assert.Equal(LicenseState.Grace, grace.State);
        Assert.Equal(T0.AddHours(25), grace.GraceUntil);
        Assert.Equal(TimeSpan.FromHours(12), grace.GraceRemaining);
        Assert.Equal(LicenseState.Grace, Karar(Grant(graceSaat: 48), T0.AddHours(40)).State);
        Assert.Equal(LicenseState.Locked, Karar(Grant(), T0.AddHours(25).AddSeconds(1)).State);
        // Saat geri alınsa da son sunucu saati taban olur.
        Assert.Equal(LicenseState.Locked, Karar(Grant(), T0, sunucuSaati: T0.AddDays(2)).State);

        // Sunucu reddetti: grace hemen kapanır.
        Assert.Equal(LicenseState.Locked, Karar(Grant(), T0.AddHours(2), graceUygun: false).State);
        Assert.Equal(LicenseState.Revoked, Karar(Grant(LicenseState.Revoked), T0).State);
        // An expiry one minute after T0 locks the license at two minutes, even though the
        // freshness hour has not run out.
        Assert.Equal(LicenseState.Locked, Karar(Grant(bitis: T0.AddMinutes(1)), T0.AddMinutes(2)).State);

        // Çevrimdışı olgular tarihleri içinde ve bu makineye aitse Offline.
        var cd = Karar(null, T0, c: Cevrimdisi());
        Assert.Equal((LicenseState.Offline, true), (cd.State, cd.Allowed));
        // At T0+3 days the grant is past its 25-hour grace, yet valid offline facts still give
        // Offline instead of Locked.
        Assert.Equal(LicenseState.Offline, Karar(Grant(), T0.AddDays(3), c: Cevrimdisi()).State);
        Assert.Equal(LicenseState.NotFound, Karar(null, T0, c: Cevrimdisi(), eslesir: false).State);
        // Offline facts need a matching machine, and they no longer apply 30 days after T0.
        Assert.Equal(LicenseState.NotFound, Karar(null, T0.AddDays(30), c: Cevrimdisi()).State);
    }

    [Fact]
    public async Task Onbellekler_imzasiz_ya_da_bozuk_dosyadan_izin_uretmez_iptaller_kalicidir()
    {
        var o = Secenekler("anahtar");
        o.PublicKeys.Add(new ObtaZaPublicKey { Kid = "k1", Pem = "pem-k1" });
        var onbellek = new FileLicenseCache(o, _koruma);
        // Writing creates the file, but Read still returns null, so a written file alone yields no
        // grant.
        onbellek.Write(new SignedGrant(Grant(), new SignedEnvelope(Canonical.Serialize(Grant()), "AAAA", "k1")), new DeviceCredentials(1, 2, "gizli"), T0);
        Assert.True(File.Exists(o.CacheYolu()));
        Assert.Null(onbellek.Read());

        var iptal = new FileRevokedKidStore(o, _koruma);
        iptal.Write(new RevokedKidState(["k1"], T0, 7, ["dosya-1"]));
        var okunan = iptal.Read()!;
        Assert.Equal(["k1"], okunan.Kids);
        Assert.Equal(["dosya-1"], okunan.Files!);
        Assert.Equal(7, okunan.SinceId);
        // A protector built for another machine string reads nothing from the same file.
        Assert.Null(new FileRevokedKidStore(o, new MachineSecretProtector("baska-makine")).Read());

        // Kapı açılırken kayıtlı iptalleri seçeneklere tohumlar: iptalli kid'in anahtarı artık verilmez.
        Assert.Equal("pem-k1", o.PublicKeyByKid("k1"));
        // Checking after the gate is disposed shows the seeding persists in the shared options
        // object: kid k1 loses its key and dosya-1 counts as revoked.
        await using (var kapi = Kapi(o, new ObtaZaClient(Sunucu(Red), o), new FakeTimeProvider(T0)))
            await kapi.GetStateAsync();
        Assert.Null(o.PublicKeyByKid("k1"));
        Assert.True(o.DosyaIptalliMi("dosya-1"));

        var depo = new FileOfflineStore(o, null, Pc1);
        var sahte = Encoding.UTF8.GetBytes(Canonical.Serialize(new SignedEnvelope(Canonical.Serialize(Cevrimdisi()), "AAAA", "k2")));
        // Neither an envelope under a kid other than the configured k1 nor truncated JSON imports,
        // and no offline file is written. A file placed directly on disk is still refused by Read.
        Assert.Equal(CevrimdisiIceAktarma.Bozuk, depo.IceAktar(sahte));
        Assert.Equal(CevrimdisiIceAktarma.Bozuk, depo.IceAktar(Encoding.UTF8.GetBytes("{\"payload\":1")));
        Assert.False(File.Exists(o.CevrimdisiYolu()));
        File.WriteAllBytes(o.CevrimdisiYolu(), sahte);
        Assert.Null(depo.Read());
    }

    [Fact]
    public void Cevrimdisi_istek_dosyasi_secenek_ve_parmak_izinden_kurulur()
    {
        var o = Secenekler("anahtar");
        o.CihazAdi = "Muhasebe PC/2";
        var ist = CevrimdisiIstekUretici.Olustur(o, Pc1, new FakeTimeProvider(T0));
        Assert.Equal((ist, CevrimdisiIstekHatasi.Yok), CevrimdisiIstek.Ayristir(CevrimdisiIstekUretici.Baytlar(ist)));
        Assert.Equal(("ERPL-AAAA-BBBB-CCCC-DDDD", Pc1.Value, T0), (ist.LisansAnahtari, ist.ParmakIzi, ist.Olusturma));
        // The file name is the product code plus the device name, with the space and the slash
        // each replaced by a hyphen.
        Assert.Equal("BORC-Muhasebe-PC-2.lisans-istek", CevrimdisiIstekUretici.DosyaAdi(ist));
    }
}
