/*
 * Runs as a hosted background service that, after a five-second start delay, performs a tour every
 * 30 seconds until stopped. Each tour reads every job's schedule setting, replans a job when its
 * setting differs from the one stored in _plan, and writes the next run time back as text. A job
 * runs on the first tour if it is active and marked to run at startup; otherwise it runs once its
 * planned time has passed. The tour also prunes the archive at most once per 24 hours.
 */
using Erp.Ajan.Ayarlar;
using Erp.Ajan.Isler;
using Erp.Ajan.Veri;
using Erp.Ajan.Zamanlama;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Erp.Ajan.Calisma;

/// <summary>Zamanlayıcı: planlanan işleri vaktinde çalıştırır.</summary>
public sealed class AjanZamanlayici : BackgroundService
{
    private AjanCalistirici _calistirici;
    private AjanAyarlari _ayarlar;
    private AjanSql _sql;
    private CalismaArsivi _arsiv;
    private AjanSemaKurucu _sema;
    private ILogger<AjanZamanlayici> _log;

    private readonly TimeProvider _saat;
    /// <summary>
    /// Keyed by job code case-insensitively; holds the setting last planned with and its next due
    /// time, so an unchanged setting keeps its plan across tours.
    /// </summary>
    private readonly Dictionary<string, (ZamanlamaAyari Ayar, DateTime? Sonraki)> _plan = new(StringComparer.OrdinalIgnoreCase);
    private bool _acilisYapildi;
    /// <summary>
    /// MinValue makes the first tour that passes the readiness check always prune.
    /// </summary>
    private DateTime _sonrakiTemizlik = DateTime.MinValue;

    public AjanZamanlayici(AjanCalistirici calistirici, AjanAyarlari ayarlar, AjanSql sql, CalismaArsivi arsiv, AjanSemaKurucu sema, ILogger<AjanZamanlayici> log, TimeProvider? saat = null)
    {
        _calistirici = calistirici;
        _ayarlar = ayarlar;
        _sql = sql;
        _arsiv = arsiv;
        _sema = sema;
        _log = log;
        _saat = saat ?? TimeProvider.System;
    }

    /// <summary>Tanısal: her işin sonraki çalışma zamanı (null = planlı değil).</summary>
    public IReadOnlyDictionary<string, DateTime?> Plan
        => _plan.ToDictionary(x => x.Key, x => x.Value.Sonraki);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Stopping during the start delay ends the service quietly.
        try { await Task.Delay(TimeSpan.FromSeconds(5), _saat, stoppingToken); }
        catch (OperationCanceledException) { return; }

        using var zamanlayici = new PeriodicTimer(TimeSpan.FromSeconds(30), _saat);
        while (await Bekle(zamanlayici, stoppingToken))
        {
            // Any other exception is logged and the loop keeps ticking, so one failing tour does
            // not stop scheduling.
            try { await TurAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogError(ex, "Zamanlayıcı turu hata verdi"); }
        }
    }

    /// <summary>Bir zamanlayıcı turu. Test edilebilmesi için internal tutuldu.</summary>
    internal async Task TurAsync(CancellationToken ct)
    {
        // Returning here leaves _acilisYapildi false, so startup runs wait for the first tour that
        // actually reaches the jobs.
        if (!_sql.Yapilandirildi || !_sema.Hazir) return;               // kurulmadan plan kurma

        var simdi = _saat.GetLocalNow().DateTime;

        foreach (var isi in _calistirici.Isler)
        {
            var ayar = await _ayarlar.ZamanlamaAsync(isi.Kod, isi.VarsayilanZamanlama, ct);

            if (!_plan.TryGetValue(isi.Kod, out var onceki) || onceki.Ayar != ayar)
            {
                // Plan değişti (ilk tur ya da bir işin zamanlaması düzenlendi).
                _plan[isi.Kod] = (ayar, ayar.Aktif ? ayar.Sonraki(simdi) : null);
                // Stored in round-trip "O" format, or as an empty string when the job is inactive.
                await _ayarlar.MetinYazAsync(IsAyarAnahtarlari.SonrakiCalisma(isi.Kod),
                    _plan[isi.Kod].Sonraki?.ToString("O", System.Globalization.CultureInfo.InvariantCulture) ?? "", ct);
                _log.LogInformation("{Is} planı: {Sonraki}", isi.Kod,
                    _plan[isi.Kod].Sonraki?.ToString("dd.MM.yyyy HH:mm",
                        System.Globalization.CultureInfo.InvariantCulture) ?? "kapalı");
            }

            // Otomatik işler Ayarlar sekmesindeki zamanlamaya göre planlanır.
            // İş aktifse ve açılışta çalıştırılması seçiliyse ilk turda da tetiklenir.
            if (!_acilisYapildi && ayar.Aktif && ayar.AcilistaCalistir)
                await _calistirici.CalistirAsync(isi.Kod, Tetik.Acilis, "zamanlayıcı", ct: ct);
            else if (_plan[isi.Kod].Sonraki is { } s && simdi >= s)
            {
                await _calistirici.CalistirAsync(isi.Kod, Tetik.Zamanli, "zamanlayıcı", ct: ct);
                // Computed from the clock after the run finishes rather than from simdi, so a long
                // run is measured from its end.
                var sonraki = ayar.Sonraki(_saat.GetLocalNow().DateTime);
                _plan[isi.Kod] = (ayar, sonraki);
                await _ayarlar.MetinYazAsync(IsAyarAnahtarlari.SonrakiCalisma(isi.Kod),
                    sonraki.ToString("O", System.Globalization.CultureInfo.InvariantCulture), ct);
            }
        }

        // Set after the loop, so every job gets its startup chance in the same first tour.
        _acilisYapildi = true;

        if (simdi >= _sonrakiTemizlik)                      // arşivi günde bir budama
        {
            // Moved forward before pruning, so a failing prune waits a day instead of retrying
            // every 30 seconds; for example, a prune at 10:00 allows the next one at 10:00
            // tomorrow.
            _sonrakiTemizlik = simdi.AddHours(24);
            try
            {
                var silinen = _arsiv.Temizle(_saat.GetLocalNow());
                if (silinen > 0)
                    _log.LogInformation("Arşiv temizliği: {Adet} çalışma klasörü silindi.", silinen);
            }
            catch (Exception ex) { _log.LogDebug(ex, "Arşiv temizliği yapılamadı"); }
        }
    }

    /// <summary>PeriodicTimer'ın iptalde hata vermesin diye.</summary>
    private static async Task<bool> Bekle(PeriodicTimer t, CancellationToken ct)
    {
        // Cancellation yields false, which ends the while loop in ExecuteAsync.
        try { return await t.WaitForNextTickAsync(ct); }
        catch (OperationCanceledException) { return false; }
    }
}
