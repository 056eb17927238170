/*
 * Keeps the process's current license decision in memory and refreshes it against the license
 * server. The first public call loads revoked signing keys and files, the cached signed grant and
 * the offline backup, then arms a one-shot timer whose callback re-arms it after every background
 * refresh. A refresh either enrolls, activates, validates or sends a heartbeat, then pulls the
 * revocation list and renews the offline backup when needed. Fields are read and written under
 * `_kilit`, while `_ag` keeps network exchanges one at a time. Every status answer comes from
 * `Hesapla`, and `Bildir` raises `StateChanged` only when the state differs from the last one
 * reported.
 */
using Erp.Licensing.Client.Cache;
using ObtaZa.Core.Api;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Erp.Licensing.Client.Gate;

/// <summary>
/// Lisans sunucusuyla konuşur, lisansı imzası doğrulanmış biçimde tutar ve çevrimdışı/grace
/// durumunda sınırlı çalışmayı sürdürür. Akış: aktivasyon → periyodik heartbeat
/// (+hata halinde üssel geri düşüş) → çevrimdışı yedek önbelleği → grace.
/// </summary>
/// <remarks>
/// <para>
/// Tüketici, kapanışta <see cref="DisposeAsync"/> ile boşaltmalı; bu, zaman aşımlı en iyi
/// çabayla release isteği yollar. Senkron <see cref="Dispose"/> release isteği yollamaz;
/// koltuk sunucu gözetimi tarafından boşaltılır.
/// </para>
/// </remarks>
public sealed class LicenseGate : ILicenseGate, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Upper bound on the background cadence: `Planla` caps the heartbeat rhythm at 21600 s, so
    /// revocations are pulled at least this often even when the grant asks for a longer interval.
    /// </summary>
    private static readonly TimeSpan IptalRitmi = TimeSpan.FromHours(6);

    private readonly IObtaZaClient _istemci;
    private readonly ErpLicensingOptions _o;
    private readonly ILicenseCache _onbellek;
    private readonly IOfflineStore _cevrimdisiDepo;
    private readonly IRevokedKidStore? _iptalDepo;
    private readonly ILogger _log;
    private readonly TimeProvider _saat;
    /// <summary>
    /// One-shot timer, not periodic: each tick runs `ArkaPlanAsync`, whose `finally` calls `Planla`
    /// to set the next single due time.
    /// </summary>
    private ITimer? _zamanlayici;
    /// <summary>
    /// `_baslatildi` makes `Baslat` load the stores and create the timer once; `_atildi` is set by
    /// either dispose path and stops `Baslat` and `Planla`, as well as a second dispose.
    /// </summary>
    private bool _baslatildi;
    private bool _atildi;
    private SignedGrant? _grant;
    /// <summary>
    /// Server or Cache; `Hesapla` reports None instead whenever `_grant` is null.
    /// </summary>
    private LicenseSource _kaynak;
    private DeviceCredentials? _kimlik;
    private OfflineLicense? _cevrimdisi;
    /// <summary>
    /// Highest server time seen so far; `BasariyiIsle` never lets it move backwards.
    /// </summary>
    private DateTimeOffset? _sonSunucuSaati;
    private string? _sonHata;
    /// <summary>
    /// Consecutive failures: reset to 0 by `BasariyiIsle` and raised by `HatayiIsle`. A non-zero
    /// value switches `Planla` to backoff and forces a server call in `DogrulamaZamani`.
    /// </summary>
    private int _hataSayaci;
    /// <summary>
    /// True only after a server success in this process; a grant loaded from cache leaves it false,
    /// so the first server call is `ValidateAsync` rather than a heartbeat.
    /// </summary>
    private bool _dogrulandi;
    /// <summary>
    /// Revocation cursor (time plus id), persisted through `_iptalDepo` and advanced only after a
    /// complete page walk.
    /// </summary>
    private DateTimeOffset? _iptalSince;
    private long _iptalSinceId;
    private InstallationEnrollmentPayload? _enrollment;
    /// <summary>
    /// Earliest time a non-forced refresh contacts the server again; set to now plus `RitimSec()`
    /// on each success.
    /// </summary>
    private DateTimeOffset? _sonrakiDogrulama;
    /// <summary>
    /// Holds each network exchange of `TazeleAsync` and `ConsumeAsync` for its whole duration, so
    /// background and consumer calls do not overlap. `_kilit`, by contrast, is never held across an
    /// await.
    /// </summary>
    private readonly SemaphoreSlim _ag = new(1, 1);
    private readonly Lock _kilit = new();
    private readonly CancellationTokenSource _kapanis = new();
    /// <summary>
    /// Per-instance session id sent with heartbeats and with the release on shutdown.
    /// </summary>
    private readonly Guid _oturum = Guid.NewGuid();
    /// <summary>
    /// Cleared by a pending enrollment or by an error that is not grace-eligible; passed to
    /// `SafetyValve` to decide whether grace may apply.
    /// </summary>
    private bool _graceUygun = true;
    /// <summary>
    /// Starts as InstallationPending, so the first `Bildir` with any other state counts as a change
    /// and raises `StateChanged`.
    /// </summary>
    private LicenseState _sonBildirilen = LicenseState.InstallationPending;

    /// <summary>Lisans kapısını kurar.</summary>
    /// <param name="client">Platform lisans istemcisi.</param>
    /// <param name="options">Lisans istemcisi seçenekleri.</param>
    /// <param name="cache">İmzalı grant önbelleği.</param>
    /// <param name="offlineStore">Çevrimdışı yedek deposu.</param>
    /// <param name="logger">İsteğe bağlı tanılama kaydedicisi.</param>
    /// <param name="clock">Testlerde yerine konan zaman kaynağı.</param>
    /// <param name="revokedKids">İptal edilmiş imza anahtarlarının ve dosyaların takip deposu.</param>
    public LicenseGate(
        IObtaZaClient client,
        ErpLicensingOptions options,
        ILicenseCache cache,
        IOfflineStore offlineStore,
        ILogger<LicenseGate>? logger = null,
        TimeProvider? clock = null,
        IRevokedKidStore? revokedKids = null)
    {
        _istemci = client ?? throw new ArgumentNullException(nameof(client));
        _o = options ?? throw new ArgumentNullException(nameof(options));
        _onbellek = cache ?? throw new ArgumentNullException(nameof(cache));
        _cevrimdisiDepo = offlineStore ?? throw new ArgumentNullException(nameof(offlineStore));
        _log = logger ?? NullLogger<LicenseGate>.Instance;
        // The clock also creates the timer, so a test clock controls both "now" and the refresh
        // schedule.
        _saat = clock ?? TimeProvider.System;
        _iptalDepo = revokedKids;
    }

    /// <summary>
    /// Raised only by `Bildir`, on the thread that produced the new state, which may be the timer's
    /// background refresh. Exceptions thrown by subscribers are logged and swallowed.
    /// </summary>
    public event EventHandler<LicenseStatus>? StateChanged;

    public Task<LicenseStatus> GetStateAsync(CancellationToken ct = default)
    {
        // The answer is computed from memory without a network call; the first call also starts
        // the stores and the timer.
        Baslat();
        return Task.FromResult(Hesapla());
    }

    public async Task RequireAsync(string moduleCode, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleCode);

        LicenseStatus durum = await GetStateAsync(ct).ConfigureAwait(false);
        // Two checks in order: the license must be usable at all, and only then must it include
        // the module. Both failures carry the status and the module code.
        if (!durum.Allowed)
        {
            // When the decision carries no reason, the message falls back to the state name.
            throw new LicenseGateException(durum.Reason ?? $"Lisans kullanılamıyor (durum {durum.State}).", durum)
            {
                ModuleCode = moduleCode
            };
        }

        if (!durum.HasModule(moduleCode))
        {
            throw new LicenseGateException("Bu özellik için '" + moduleCode + "' modülü lisanslı değil.", durum)
            {
                ModuleCode = moduleCode
            };
        }
    }

    /// <summary>
    /// Each call gets a fresh operation id; a caller that retries with the same id must use the
    /// overload below.
    /// </summary>
    public Task<LicenseStatus> ConsumeAsync(string counter, long units, CancellationToken ct = default)
        => ConsumeAsync(counter, units, Guid.NewGuid(), ct);

    public async Task<LicenseStatus> ConsumeAsync(string counter, long units, Guid operationId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(counter);
        if (units <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(units), "units pozitif olmalı.");
        }

        if (operationId == Guid.Empty)
        {
            throw new ArgumentException("operationId boş olamaz.", nameof(operationId));
        }

        Baslat();
        // Without device credentials, one non-forced refresh is tried, which activates. If
        // credentials are still missing, the current status is returned without consuming and
        // without throwing.
        DeviceCredentials? kimlik = KimlikAl();
        if (kimlik is null)
        {
            await TazeleAsync(ct, false).ConfigureAwait(false);
            kimlik = KimlikAl();
            if (kimlik is null)
            {
                return Hesapla();
            }
        }

        await _ag.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Runs under `_ag`, so it waits for any background refresh. A server
            // `LicenseException` is not rethrown: it bumps the failure counter and shows up in the
            // returned status.
            SignedGrant imzali = await _istemci.ConsumeAsync(kimlik, counter, units, operationId, ct).ConfigureAwait(false);
            BasariyiIsle(imzali, kimlik, LicenseSource.Server);
        }
        catch (LicenseException ex)
        {
            HatayiIsle(ex);
        }
        finally
        {
            _ag.Release();
        }

        // Recomputes the status, raises `StateChanged` if the state moved, and returns the status.
        return Bildir();
    }

    public async Task<LicenseStatus> RefreshAsync(CancellationToken ct = default)
    {
        Baslat();
        // Forced refresh: it tries enrollment when configured and contacts the server even if
        // `DogrulamaZamani` would skip it.
        await TazeleAsync(ct, true).ConfigureAwait(false);
        return Bildir();
    }

    private void Baslat()
    {
        using (_kilit.EnterScope())
        {
            if (_baslatildi || _atildi)
            {
                return;
            }

            _baslatildi = true;

            // Revoked keys and files are pushed into the options before the cached grant is
            // loaded.
            RevokedKidState? iptaller = _iptalDepo?.Read();
            if (iptaller is not null)
            {
                _o.KidIptalEt(iptaller.Kids);
                if (iptaller.Files is { } dosyalar)
                {
                    _o.DosyaIptalEt(dosyalar);
                }

                _iptalSince = iptaller.Since;
                _iptalSinceId = iptaller.SinceId;
            }

            // A cached grant is marked as Cache source and keeps `_dogrulandi` false until the
            // server confirms it.
            CachedLicense? onbellekte = _onbellek.Read();
            if (onbellekte is not null)
            {
                _grant = onbellekte.Signed;
                _kimlik = onbellekte.Device;
                _kaynak = LicenseSource.Cache;
                _sonSunucuSaati = onbellekte.LastServerTime;
            }

            _cevrimdisi = _cevrimdisiDepo.Read();
        }

        // The timer is created disarmed, stored in the field, and only then armed at zero. The
        // callback can run at once, and `Planla` re-arms through `_zamanlayici`, which must
        // already be set.
        ITimer zamanlayici = _saat.CreateTimer(
            _ => _ = ArkaPlanAsync(),
            null,
            Timeout.InfiniteTimeSpan,
            Timeout.InfiniteTimeSpan);
        _zamanlayici = zamanlayici;
        zamanlayici.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
    }

    private async Task ArkaPlanAsync()
    {
        if (_kapanis.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // Non-forced, so the server is contacted only when `DogrulamaZamani` says it is due.
            await TazeleAsync(_kapanis.Token, false).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Lisans arka plan tazelemesi beklenmedik hata ile bitti.");
        }
        finally
        {
            // Re-arms even after a failure; `Planla` itself does nothing once disposal has begun.
            Planla();
        }
    }

    private void Planla()
    {
        if (_kapanis.IsCancellationRequested || _atildi)
        {
            return;
        }

        int hataSayaci;
        int ttl;
        int ritim;
        bool beklemede;
        using (_kilit.EnterScope())
        {
            hataSayaci = _hataSayaci;
            int grantTtl = _grant?.Grant.TtlSec ?? 0;
            // Backoff base: the grant TTL, else `HeartbeatSec` when there is no grant or its TTL
            // is 0.
            ttl = grantTtl > 0 ? grantTtl : _o.HeartbeatSec;
            ritim = RitimSec();
            // A pending enrollment is polled at `Backoff.MinDelay` instead of the normal rhythm.
            beklemede = _enrollment is { } kayit
                && string.Equals(kayit.State, "Pending", StringComparison.OrdinalIgnoreCase);
        }

        // Example: grant TTL 3600 with no query interval gives `RitimSec` 1800, and min(1800,
        // 21600) = 1800 is jittered by `Backoff.Ritim`. After failures, `Backoff.Next` uses the
        // failure count and the TTL instead.
        int ritimSec = beklemede
            ? (int)Backoff.MinDelay.TotalSeconds
            : Math.Min(ritim, (int)IptalRitmi.TotalSeconds);
        TimeSpan gecikme = beklemede
            ? Backoff.MinDelay
            : hataSayaci > 0
                ? Backoff.Next(hataSayaci, ttl, Random.Shared.NextDouble())
                : Backoff.Ritim(ritimSec, Random.Shared.NextDouble());

        // Only logs; the delay computed above is used either way.
        if (Backoff.IsCircuitOpen(hataSayaci))
        {
            _log.LogWarning(
                "Lisans sunucusuna {Sayi} kez ulaşılamadı; devre kesici açık, sonraki deneme {Gecikme}.",
                hataSayaci,
                gecikme);
        }

        try
        {
            _zamanlayici?.Change(gecikme, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Every caller holds `_kilit`. The result is the grant's query interval, defaulting to half
    /// the TTL and capped at half the TTL. Examples: TTL 600 with interval 900 gives 300. With no
    /// grant and `HeartbeatSec` 0, the result is `MinDelay` in seconds.
    /// </summary>
    private int RitimSec()
    {
        GrantPayload? grant = _grant?.Grant;
        if (grant is null)
        {
            return _o.HeartbeatSec <= 0 ? (int)Backoff.MinDelay.TotalSeconds : _o.HeartbeatSec;
        }

        int ttl = grant.TtlSec > 0 ? grant.TtlSec : _o.HeartbeatSec;
        int aralik = grant.SorguAraligiSec > 0 ? grant.SorguAraligiSec : ttl / 2;
        if (ttl > 0 && aralik > ttl / 2)
        {
            aralik = ttl / 2;
        }

        return aralik;
    }

    /// <summary>Tüketici yoklaması: geçerliyse arka plan ritminde sunucuya gitmez.</summary>
    private bool DogrulamaZamani()
    {
        using (_kilit.EnterScope())
        {
            // The server is always due when nothing was verified in this process, when there is no
            // grant, or when failures are pending.
            if (!_dogrulandi || _grant is null || _hataSayaci > 0)
            {
                return true;
            }

            return _sonrakiDogrulama is not { } d || _saat.GetUtcNow() >= d;
        }
    }

    /// <summary>
    /// `zorla` is true only from `RefreshAsync`; `ConsumeAsync` and the timer pass false.
    /// </summary>
    private async Task TazeleAsync(CancellationToken ct, bool zorla = false)
    {
        await _ag.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Enrollment runs only on a forced refresh, with `AutomaticEnrollment` on and a client
            // that supports enrollment.
            if (zorla && _o.AutomaticEnrollment && _istemci is IInstallationEnrollmentClient kayitIstemcisi)
            {
                try
                {
                    InstallationEnrollmentPayload kayit = await kayitIstemcisi.EnrollAsync(ct).ConfigureAwait(false);
                    using (_kilit.EnterScope())
                    {
                        _enrollment = kayit;
                    }

                    // No API key yet means the installation awaits an assignment: state becomes
                    // pending and no validation follows.
                    if (string.IsNullOrWhiteSpace(kayit.ApiKey))
                    {
                        BeklemeyiIsle(kayit);
                        return;
                    }

                    DeviceCredentials? mevcut = KimlikAl();
                    // If the assignment names a different license or device than the stored
                    // credentials, they are dropped so the activation below uses the new
                    // assignment.
                    if (mevcut is not null
                        && ((kayit.LicenseId is { } lisansId && mevcut.LicenseId != lisansId)
                            || (kayit.DeviceId is { } cihazId && mevcut.DeviceId != cihazId)))
                    {
                        UnutKimlik();
                    }
                }
                catch (InstallationPendingException ex)
                {
                    BeklemeyiIsle(ex.Enrollment);
                    return;
                }
                catch (LicenseException ex) when (ex.GraceEligible && KimlikAl() is not null)
                {
                    _log.LogWarning("Kurulum ataması yenilenemedi; kayıtlı cihaz kimliğiyle devam ediliyor.");
                }
            }

            DeviceCredentials? kimlik = KimlikAl();
            if (kimlik is null)
            {
                await AktiveAsync(ct).ConfigureAwait(false);
            }
            else
            {
                try
                {
                    // A heartbeat needs a verified session; otherwise a full validate is sent.
                    if (zorla || DogrulamaZamani())
                    {
                        SignedGrant imzali = Dogrulandi()
                            ? await _istemci.HeartbeatAsync(kimlik, _oturum, null, ct).ConfigureAwait(false)
                            : await _istemci.ValidateAsync(kimlik, ct).ConfigureAwait(false);
                        BasariyiIsle(imzali, kimlik, LicenseSource.Server);
                        // Revocations are pulled before the offline backup is renewed, and both
                        // only after a success.
                        await IptalleriTazeleAsync(ct).ConfigureAwait(false);
                        await CevrimdisiTazeleAsync(kimlik, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        // When the server is not due, revocations are still pulled, so revocations
                        // are not delayed by a long grant interval.
                        await IptalleriTazeleAsync(ct).ConfigureAwait(false);
                    }
                }
                catch (LicenseApiException ex) when (ex.NeedsReactivation)
                {
                    _log.LogWarning("Cihaz kimliği kabul edilmedi ({Hata}); yeniden aktivasyon deneniyor.", ex.Error);
                    UnutKimlik();
                    await AktiveAsync(ct).ConfigureAwait(false);
                }
                catch (LicenseException ex)
                {
                    HatayiIsle(ex);
                }
            }
        }
        finally
        {
            _ag.Release();
        }

        // Called after `_ag` is released, so subscribers run outside the network lock.
        Bildir();
    }

    private async Task AktiveAsync(CancellationToken ct)
    {
        try
        {
            ActivationResult sonuc = await _istemci.ActivateAsync(ct).ConfigureAwait(false);
            // Without returned device credentials, the grant is kept but not cached (there are no
            // credentials to store with it), and no offline backup is fetched.
            if (sonuc.Device is null)
            {
                BasariyiIsle(sonuc.Signed, null, LicenseSource.Server);
                return;
            }

            BasariyiIsle(sonuc.Signed, sonuc.Device, LicenseSource.Server);
            await CevrimdisiTazeleAsync(sonuc.Device, ct).ConfigureAwait(false);
        }
        catch (LicenseException ex)
        {
            // A 409 `installation_pending` turns into the pending state only when the client has a
            // last enrollment to report; otherwise it counts as an ordinary failure.
            if (ex is LicenseApiException { StatusCode: 409, Error: "installation_pending" }
                && _istemci is IInstallationEnrollmentClient { LastEnrollment: { } sonKayit })
            {
                BeklemeyiIsle(sonKayit);
                return;
            }

            HatayiIsle(ex);
        }
    }

    /// <summary>
    /// Drops the grant and disables grace; `Hesapla` returns InstallationPending while the
    /// enrollment state is "Pending". Credentials and the failure counter are left unchanged.
    /// </summary>
    private void BeklemeyiIsle(InstallationEnrollmentPayload enrollment)
    {
        using (_kilit.EnterScope())
        {
            _enrollment = enrollment;
            _grant = null;
            _kaynak = LicenseSource.None;
            _dogrulandi = false;
            _graceUygun = false;
            _sonHata = "Kurulum lisans ataması bekliyor.";
        }
    }

    private async Task CevrimdisiTazeleAsync(DeviceCredentials kimlik, CancellationToken ct)
    {
        OfflineLicense? mevcut;
        int ritim;
        using (_kilit.EnterScope())
        {
            mevcut = _cevrimdisi;
            ritim = RitimSec();
        }

        DateTimeOffset simdi = _saat.GetUtcNow();
        // Renewal happens when there is no backup, when it belongs to another machine fingerprint,
        // or when its remaining life is at or below the threshold.
        bool tazelenmeli = mevcut is null
            || !mevcut.FingerprintMatches
            || mevcut.Payload.ExpiresAt - simdi <= YedekTazelemeEsigi(mevcut.Payload, ritim);
        if (!tazelenmeli)
        {
            return;
        }

        try
        {
            OfflineFile dosya = await _istemci.OfflineAsync(kimlik, ct).ConfigureAwait(false);
            // The file is read back after writing, so the in-memory copy is the store's own
            // reading, including `FingerprintMatches`.
            _cevrimdisiDepo.Write(dosya);
            OfflineLicense? yeni = _cevrimdisiDepo.Read();
            using (_kilit.EnterScope())
            {
                _cevrimdisi = yeni;
            }

            _log.LogInformation("Çevrimdışı lisans yedeği tazelendi (geçerlilik {Bitis:u}).", dosya.Payload.ExpiresAt);
        }
        catch (LicenseException ex)
        {
            // Failures are only logged and do not touch the failure counter or grace.
            _log.LogWarning(ex, "Çevrimdışı lisans yedeği alınamadı.");
        }
    }

    /// <summary>
    /// Threshold is a quarter of the backup's lifetime, clamped to 1–7 days, but never below the
    /// refresh rhythm. Examples: a 30-day file gives 7.5 days, capped to 7; a 2-day file gives 0.5
    /// days, raised to 1. A rhythm of 21600 s stays under 1 day and so has no effect.
    /// </summary>
    private static TimeSpan YedekTazelemeEsigi(OfflinePayload p, int ritimSec)
    {
        TimeSpan omur = p.ExpiresAt - p.IssuedAt;
        TimeSpan esik = omur > TimeSpan.Zero ? omur * 0.25 : TimeSpan.FromDays(1);
        if (esik < TimeSpan.FromDays(1))
        {
            esik = TimeSpan.FromDays(1);
        }

        if (esik > TimeSpan.FromDays(7))
        {
            esik = TimeSpan.FromDays(7);
        }

        TimeSpan ritim = TimeSpan.FromSeconds(Math.Max(0, ritimSec));
        return ritim > esik ? ritim : esik;
    }

    private async Task IptalleriTazeleAsync(CancellationToken ct)
    {
        DateTimeOffset? since;
        long sinceId;
        using (_kilit.EnterScope())
        {
            since = _iptalSince;
            sinceId = _iptalSinceId;
        }

        // Starting cursor, kept so a cursor that did not move is not persisted.
        DateTimeOffset? basSince = since;
        long basSinceId = sinceId;
        var kidler = new List<string>();
        var dosyalar = new List<string>();
        bool tamamlandi = false;

        try
        {
            // At most 20 pages per call; each page continues from the previous page's
            // `NextSince`/`NextId`.
            for (int tur = 0; tur < 20; tur++)
            {
                RevocationList liste = await _istemci.RevocationsAsync(since, sinceId, ct).ConfigureAwait(false);
                foreach (RevocationItem oge in liste.Items)
                {
                    // "Offline" items revoke offline files and "Kid" items revoke signing keys;
                    // other kinds and blank targets are ignored.
                    if (string.Equals(oge.Kind, "Offline", StringComparison.Ordinal))
                    {
                        if (!string.IsNullOrWhiteSpace(oge.TargetKey))
                        {
                            dosyalar.Add(oge.TargetKey);
                        }
                    }
                    else if (string.Equals(oge.Kind, "Kid", StringComparison.Ordinal)
                        && !string.IsNullOrWhiteSpace(oge.TargetKey))
                    {
                        kidler.Add(oge.TargetKey);
                    }
                }

                since = liste.NextSince;
                sinceId = liste.NextId;
                if (!liste.Truncated)
                {
                    tamamlandi = true;
                    break;
                }
            }
        }
        catch (LicenseException ex)
        {
            // Items gathered before a failure are still applied below, but the cursor is not
            // saved, so the next run restarts from the stored cursor.
            _log.LogWarning(ex, "İptal listesi alınamadı; bir sonraki turda yeniden denenecek.");
        }

        // The option methods report whether anything new was revoked; empty lists skip the calls.
        bool degisti = kidler.Count > 0 && _o.KidIptalEt(kidler);
        degisti |= dosyalar.Count > 0 && _o.DosyaIptalEt(dosyalar);
        // The cursor is saved only after a non-truncated page. A walk that still has more pages
        // after 20 keeps the old cursor.
        bool imlecIlerledi = tamamlandi && (since != basSince || sinceId != basSinceId);

        if (imlecIlerledi)
        {
            using (_kilit.EnterScope())
            {
                _iptalSince = since;
                _iptalSinceId = sinceId;
            }
        }

        if (degisti || imlecIlerledi)
        {
            // Persists the full revoked sets from the options together with the cursor.
            _iptalDepo?.Write(new RevokedKidState(_o.IptalliKidler(), _iptalSince, _iptalSinceId, _o.IptalliDosyalar()));
        }

        if (degisti)
        {
            // Only newly revoked keys or files can invalidate the held grant, so the check runs
            // only then.
            IptalliKidiUygula();
        }
    }

    private void IptalliKidiUygula()
    {
        bool dusuruldu = false;
        using (_kilit.EnterScope())
        {
            SignedGrant? grant = _grant;
            // A grant signed by a revoked key is dropped, and the cache is cleared outside the
            // lock. The offline backup is re-read from the store whether or not the grant was
            // dropped.
            if (grant is not null && _o.KidIptalliMi(grant.Envelope.Kid))
            {
                _log.LogError(
                    "Elimizdeki lisans kararı iptal edilmiş imza anahtarıyla imzalanmış (kid={Kid}); karar düşürüldü.",
                    grant.Envelope.Kid);
                _grant = null;
                _kaynak = LicenseSource.None;
                _dogrulandi = false;
                dusuruldu = true;
            }
        }

        if (dusuruldu)
        {
            _onbellek.Clear();
        }

        OfflineLicense? cevrimdisi = _cevrimdisiDepo.Read();
        using (_kilit.EnterScope())
        {
            _cevrimdisi = cevrimdisi;
        }
    }

    private DeviceCredentials? KimlikAl()
    {
        using (_kilit.EnterScope())
        {
            return _kimlik;
        }
    }

    private bool Dogrulandi()
    {
        using (_kilit.EnterScope())
        {
            return _dogrulandi;
        }
    }

    /// <summary>
    /// Clears credentials and the verified flag but keeps `_grant`; the cache is cleared outside
    /// the lock.
    /// </summary>
    private void UnutKimlik()
    {
        using (_kilit.EnterScope())
        {
            _kimlik = null;
            _dogrulandi = false;
        }

        _onbellek.Clear();
    }

    private void BasariyiIsle(SignedGrant imzali, DeviceCredentials? kimlik, LicenseSource kaynak)
    {
        DeviceCredentials? yazilacakKimlik;
        DateTimeOffset sunucuSaati;
        using (_kilit.EnterScope())
        {
            _grant = imzali;
            _kaynak = kaynak;
            // A null `kimlik`, as on activation without a device, keeps the stored credentials.
            if (kimlik is not null)
            {
                _kimlik = kimlik;
            }

            _hataSayaci = 0;
            _graceUygun = true;
            _sonHata = null;
            _dogrulandi = true;
            if (_istemci is IInstallationEnrollmentClient kayitIstemcisi)
            {
                // The client's last enrollment replaces any pending one, so `Hesapla` stops
                // reporting pending once the server's enrollment state changes.
                _enrollment = kayitIstemcisi.LastEnrollment;
            }

            // Server time only moves forward: a previous time of T+5 min against a grant time of T
            // keeps T+5 min.
            _sonSunucuSaati = _sonSunucuSaati is { } onceki && onceki > imzali.Grant.ServerTime
                ? onceki
                : imzali.Grant.ServerTime;
            _sonrakiDogrulama = _saat.GetUtcNow().AddSeconds(RitimSec());
            yazilacakKimlik = _kimlik;
            sunucuSaati = _sonSunucuSaati.Value;
        }

        // The cache is written outside the lock and only when credentials exist to store with the
        // grant.
        if (yazilacakKimlik is not null)
        {
            _onbellek.Write(imzali, yazilacakKimlik, sunucuSaati);
        }
    }

    private void HatayiIsle(LicenseException ex)
    {
        // A pending installation is handled as pending, not counted as a failure.
        if (ex is InstallationPendingException bekleme)
        {
            BeklemeyiIsle(bekleme.Enrollment);
            return;
        }

        using (_kilit.EnterScope())
        {
            _hataSayaci++;
            // The grace flag follows the latest error: a non-grace-eligible error blocks grace
            // until the next success.
            _graceUygun = ex.GraceEligible;
            _sonHata = ex.Message;
        }

        if (ex.GraceEligible)
        {
            _log.LogWarning("Lisans sunucusuna ulaşılamadı ({Sayi}. deneme): {Mesaj}", _hataSayaci, ex.Message);
            return;
        }

        _log.LogError(ex, "Lisans sunucusu isteği kabul etmedi; grace penceresi açılmaz.");
    }

    /// <summary>
    /// Snapshot under `_kilit`. A pending enrollment short-circuits; otherwise `SafetyValve.Decide`
    /// weighs the grant, the offline backup, the clock, the last server time and grace hours. A
    /// missing backup passes `FingerprintMatches` as false.
    /// </summary>
    private LicenseStatus Hesapla()
    {
        using (_kilit.EnterScope())
        {
            InstallationEnrollmentPayload? kayit = _enrollment;
            if (kayit is not null && string.Equals(kayit.State, "Pending", StringComparison.OrdinalIgnoreCase))
            {
                return new LicenseStatus(
                    LicenseState.InstallationPending,
                    LicenseSource.None,
                    null,
                    null,
                    _saat.GetUtcNow(),
                    null,
                    "Kurulum lisans ataması bekliyor.",
                    kayit);
            }

            return SafetyValve.Decide(new SafetyValveInput(
                _grant?.Grant,
                _grant is null ? LicenseSource.None : _kaynak,
                _cevrimdisi?.Payload,
                _cevrimdisi?.FingerprintMatches ?? false,
                _saat.GetUtcNow(),
                _sonSunucuSaati,
                _o.GraceHours,
                _graceUygun,
                _sonHata));
        }
    }

    private LicenseStatus Bildir()
    {
        LicenseStatus durum = Hesapla();
        bool degisti;
        // Compare-and-set under the lock so concurrent callers report one change once; the event
        // is raised outside the lock.
        using (_kilit.EnterScope())
        {
            degisti = _sonBildirilen != durum.State;
            _sonBildirilen = durum.State;
        }

        if (!degisti)
        {
            return durum;
        }

        _log.LogInformation("Lisans durumu: {Durum} ({Kaynak}).", durum.State, durum.Source);
        try
        {
            StateChanged?.Invoke(this, durum);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Lisans durumu abonesi hata verdi.");
        }

        return durum;
    }

    /// <summary>
    /// Order: cancel background work, await timer disposal, then release the seat only for
    /// credentials verified in this process. The release has its own 3-second limit and its
    /// failures are logged at debug level.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        using (_kilit.EnterScope())
        {
            if (_atildi)
            {
                return;
            }

            _atildi = true;
        }

        await _kapanis.CancelAsync().ConfigureAwait(false);
        if (_zamanlayici is not null)
        {
            await _zamanlayici.DisposeAsync().ConfigureAwait(false);
        }

        DeviceCredentials? kimlik = KimlikAl();
        if (kimlik is not null && _dogrulandi)
        {
            try
            {
                using var kisa = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await _istemci.ReleaseAsync(kimlik, _oturum, kisa.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is LicenseException or OperationCanceledException)
            {
                _log.LogDebug(ex, "Koltuk bırakma isteği tamamlanamadı (kapanış).");
            }
        }

        // Disposed last, after the release call.
        _kapanis.Dispose();
        _ag.Dispose();
    }

    /// <summary>
    /// Cancels and disposes without a network call; the seat is not released.
    /// </summary>
    public void Dispose()
    {
        using (_kilit.EnterScope())
        {
            if (_atildi)
            {
                return;
            }

            _atildi = true;
        }

        _kapanis.Cancel();
        _zamanlayici?.Dispose();
        _kapanis.Dispose();
        _ag.Dispose();
    }
}
