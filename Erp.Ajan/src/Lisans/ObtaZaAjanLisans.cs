/*
 * Wraps the licensing client for the agent: the constructor binds the ErpLicensing settings,
 * builds a private service container from them and takes the gate, enrollment client and offline
 * store out of it. State reads and refreshes go through the gate and are converted by Cevir;
 * KayitOlAsync stores each enrollment outcome in Son. The gate's StateChanged event and every
 * enrollment attempt that gets past the setting check raise Degisti. Disposing releases the inner
 * container.
 */
using Erp.Licensing.Client;
using Erp.Licensing.Client.Gate;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Erp.Ajan.Lisans;

/// <summary>
/// Ajanın lisansı, lisans istemcisinin kapısı (<see cref="ILicenseGate"/>) ve kurulum kaydı üzerinden.
/// Ayarlar <c>ErpLicensing</c> bölümünden okunur (ürün kodu boşsa ajanın ürün kodu); kapının kararı
/// olduğu gibi <see cref="AjanLisansDurumu"/>'na çevrilir. Lisans ekranlarına seçenekleri ve çevrimdışı depoyu da verir.
/// </summary>
public sealed class ObtaZaAjanLisans : IAjanLisans, IAjanKurulumKaydi, IAjanLisansOlaylari, IAsyncDisposable
{
    private readonly ServiceProvider _ic;
    private readonly ILicenseGate _kapi;
    private readonly IInstallationEnrollmentClient _kayit;
    private readonly ILogger<ObtaZaAjanLisans> _log;

    public ObtaZaAjanLisans(IConfiguration cfg, AjanSecenekleri s, ILoggerFactory loglar, TimeProvider saat)
    {
        var o = new ErpLicensingOptions();
        cfg.GetSection(ErpLicensingOptions.Section).Bind(o);
        // The fallback must happen before AddErpLicensing, which receives this same options
        // object.
        if (string.IsNullOrWhiteSpace(o.ProductCode)) o.ProductCode = s.UrunKodu;
        EkranSecenekleri = o;
        _log = loglar.CreateLogger<ObtaZaAjanLisans>();

        // Lisans istemcisi kendi kaydıyla kurulur; günlük ve saat ajanınkidir.
        var sc = new ServiceCollection();
        // The client inside the inner container logs through the agent's logger factory and reads
        // time from the agent's clock.
        sc.AddSingleton(loglar).AddLogging().AddSingleton(saat);
        sc.AddErpLicensing(o);
        _ic = sc.BuildServiceProvider();
        _kapi = _ic.GetRequiredService<ILicenseGate>();
        _kayit = _ic.GetRequiredService<IInstallationEnrollmentClient>();
        CevrimdisiDepo = _ic.GetRequiredService<IOfflineStore>();
        // The sender and arguments are dropped, so listeners only learn that something changed and
        // must read the state again.
        _kapi.StateChanged += (_, _) => Degisti?.Invoke();
        // Before any attempt, Son is Bilinmiyor when automatic enrollment is on and Kapali when it
        // is off.
        Son = OtomatikKayitSonucu.Yeni(o.AutomaticEnrollment ? OtomatikKayitDurumu.Bilinmiyor : OtomatikKayitDurumu.Kapali);
    }

    /// <summary>Lisans ekranlarının kullandığı seçenekler.</summary>
    public ErpLicensingOptions EkranSecenekleri { get; }

    /// <summary>Çevrimdışı lisans dosyasının deposu (kapıyla aynı).</summary>
    public IOfflineStore CevrimdisiDepo { get; }

    public OtomatikKayitSonucu Son { get; private set; }

    public event Action? Degisti;

    public async Task<AjanLisansDurumu> DurumAsync(CancellationToken ct = default) => Cevir(await _kapi.GetStateAsync(ct));

    public async Task<AjanLisansDurumu> YenileAsync(CancellationToken ct = default) => Cevir(await _kapi.RefreshAsync(ct));

    public async Task<bool> ModulAcikAsync(string modul, CancellationToken ct = default) => (await DurumAsync(ct)).ModulAcik(modul);

    /// <summary>Kurulumu lisans merkezine kaydeder: gelen anahtar → Hazir, engel → Iptal, ağ hatası → Ulasilamadi, reddedilen istek → Iptal.</summary>
    public async Task<OtomatikKayitSonucu> KayitOlAsync(CancellationToken ct = default)
    {
        // When enrollment is disabled, no request is sent and Degisti is not raised.
        if (!EkranSecenekleri.AutomaticEnrollment) return Son = OtomatikKayitSonucu.Kapali;
        try
        {
            var p = await _kayit.EnrollAsync(ct);
            Son = OtomatikKayitSonucu.YanittanCevir(p.State, p.ApiKey);
        }
        catch (Exception e) when (e is LicenseException or HttpRequestException)
        {
            // HttpRequestException, or a LicenseException marked GraceEligible, becomes
            // Ulasilamadi; any other LicenseException becomes Iptal. Other exception types
            // propagate, leaving Son unchanged.
            var ulasilamadi = e is HttpRequestException || ((LicenseException)e).GraceEligible;
            _log.LogWarning("Otomatik kurulum kaydı yapılamadı: {Mesaj}", e.Message);
            Son = OtomatikKayitSonucu.Yeni(ulasilamadi ? OtomatikKayitDurumu.Ulasilamadi : OtomatikKayitDurumu.Iptal);
        }
        // Raised after both a response and a handled failure.
        Degisti?.Invoke();
        return Son;
    }

    /// <summary>
    /// Modules are listed only when the status is allowed, so for a denied status ModulAcik is
    /// false for every non-blank module. The end date comes from the grant, or from the offline
    /// license if there is no grant. A pairing is created only when its code is non-empty.
    /// </summary>
    internal static AjanLisansDurumu Cevir(LicenseStatus d) => new(
        d.State.ToString(),
        d.Allowed,
        d.Allowed ? d.Modules.Where(m => d.HasModule(m.Code)).Select(m => m.Code).ToList() : [],
        d.Grant?.EndsAt ?? d.Offline?.EndsAt,
        d.Enrollment is { PairingCode.Length: > 0 } e ? new AjanLisansEslesmesi(e.PairingCode, e.PairingExpiresAt, e.PairingUrl) : null,
        d.Source.ToString(),
        d.Reason);

    public ValueTask DisposeAsync() => _ic.DisposeAsync();
}
