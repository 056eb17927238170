/*
 * Runs a background loop that calls a tour right away and then every 30 seconds, and stops when
 * cancelled. Each tour does nothing until SQL is configured and the schema is ready. It marks
 * interrupted runs once, settles pending approvals, then reloads the active definitions whose
 * trigger isn't manual. For each one it either recomputes the planned time, when the definition is
 * new or its settings changed, or runs it through the panel once that time has passed and the
 * scheduling module is licensed.
 */
using System.Collections.Concurrent;
using BorcTakip.Core;
using BorcTakip.Core.Isler;
using BorcTakip.Core.Tanimlar;
using Erp.Ajan;
using Erp.Ajan.Isler;
using Erp.Ajan.Lisans;
using Erp.Ajan.Veri;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BorcTakip.App.Altyapi;

/// <summary>
/// Tanımların kendi tetiklemesini yürütür: "zamanı gelince" tanımlar zamanlamasına göre, "otomatik"
/// tanımlar izleme aralığında yeni aday çıkınca çalışır. Her turda süresi dolan onayları düzenler;
/// açılıştaki ilk turda yazım sırasında yarıda kalan çalışmaları işaretler.
/// </summary>
public sealed class TanimZamanlayici(
    TanimDeposu tanimlar,
    BorcKapamaIsi isi,
    KapamaPaneli panel,
    IAjanLisans lisans,
    AjanSql sql,
    AjanSemaKurucu sema,
    TimeProvider saat,
    ILogger<TanimZamanlayici> log) : BackgroundService
{
    /// <summary>
    /// Next run time per definition id; Plan hands out a copy, never this dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DateTime> _plan = new();
    /// <summary>
    /// Last seen trigger, schedule and interval per definition; a change only replans, it does not
    /// run.
    /// </summary>
    private readonly Dictionary<Guid, (Tetikleme, Erp.Ajan.Zamanlama.ZamanlamaAyari, int)> _ayar = new();
    /// <summary>
    /// Set only after marking succeeds, so a failed first attempt is retried on the next tour.
    /// </summary>
    private bool _yaridaBakildi;

    /// <summary>Tanım kimliğine göre sonraki çalışma zamanı (yerel saat).</summary>
    public IReadOnlyDictionary<Guid, DateTime> Plan => new Dictionary<Guid, DateTime>(_plan);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Ticks come from the injected TimeProvider, so a fake clock can drive the loop.
        using var zamanlayici = new PeriodicTimer(TimeSpan.FromSeconds(30), saat);
        do
        {
            // Errors other than shutdown are logged and the loop goes on to the next tick.
            try { await TurAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex) { log.LogError(ex, "Tanım zamanlayıcısı turu hata verdi"); }
        }
        while (await Bekle(zamanlayici, ct));
    }

    /// <summary>Bir tur: bekleyen onaylar, planın yenilenmesi, zamanı gelen tanımların çalıştırılması.</summary>
    internal async Task TurAsync(CancellationToken ct)
    {
        if (!sql.Yapilandirildi || !sema.Hazir) return;
        if (!_yaridaBakildi)
        {
            await isi.YaridaKalanlariIsaretleAsync(ct);
            _yaridaBakildi = true;
        }
        await isi.BekleyenOnaylariDuzenleAsync(ct);

        var simdi = saat.GetLocalNow().DateTime;
        var liste = (await tanimlar.ListeAsync(ct)).Select(x => x.Tanim)
            .Where(t => t.Aktif && t.Tetikleme != Tetikleme.Elle).ToList();
        // Definitions that were deleted, deactivated or switched to manual leave both
        // dictionaries.
        foreach (var id in _plan.Keys.Except(liste.Select(t => t.Id)).ToList())
        {
            _plan.TryRemove(id, out _);
            _ayar.Remove(id);
        }

        // Tanımların kendiliğinden çalışması zamanlama modülüne bağlıdır; plan yine gösterilir.
        var lisansli = await lisans.ModulAcikAsync(isi.ZamanlamaModulu, ct);
        foreach (var t in liste)
        {
            var ayar = (t.Tetikleme, t.Zamanlama, t.IzlemeAraligiDk);
            // A new Otomatik definition with a 5 minute interval seen at 10:00 is planned for
            // 10:05 and runs on a later tour.
            if (!_ayar.TryGetValue(t.Id, out var onceki) || onceki != ayar)
            {
                _ayar[t.Id] = ayar;
                _plan[t.Id] = Sonraki(t, simdi);
                continue;
            }
            // Without the licence the plan stays as it is, so it is shown but never runs or moves
            // forward.
            if (!lisansli || simdi < _plan[t.Id]) continue;

            // When there is no new candidate, the plan is pushed ahead by the interval without
            // running.
            if (t.Tetikleme == Tetikleme.Otomatik && !await isi.YeniAdayVarMiAsync(t, ct))
            {
                _plan[t.Id] = Sonraki(t, simdi);
                continue;
            }
            var sonuc = await panel.CalistirAsync(new() { [BorcKapamaIsi.P.Tanim] = t.Id.ToString() }, "zamanlayıcı", ct,
                t.Tetikleme == Tetikleme.Otomatik ? Tetik.Izleme : Tetik.Zamanli);
            // Panel meşgulse plan kalır; sonraki turda yeniden denenir.
            if (sonuc.Mesgul) continue;
            log.LogInformation("Tanım «{Tanim}» çalıştı: {Durum} {Ozet}", t.Ad, sonuc.Durum, sonuc.Ozet ?? sonuc.Hata);
            // The next time is counted from after the run, so a long run shifts later runs.
            _plan[t.Id] = Sonraki(t, saat.GetLocalNow().DateTime);
        }
    }

    /// <summary>
    /// An interval below 1 is raised to 1 minute; for example, 0 gives now plus 1 minute.
    /// </summary>
    private static DateTime Sonraki(KapamaTanimi t, DateTime simdi) => t.Tetikleme == Tetikleme.Otomatik
        ? simdi.AddMinutes(Math.Max(1, t.IzlemeAraligiDk))
        : t.Zamanlama.Sonraki(simdi);

    private static async Task<bool> Bekle(PeriodicTimer t, CancellationToken ct)
    {
        // Cancellation returns false, which ends the do-while without throwing.
        try { return await t.WaitForNextTickAsync(ct); }
        catch (OperationCanceledException) { return false; }
    }
}
