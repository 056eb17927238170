/*
 * Clears the demo's definition and run tables, re-saves three fixed sample closing definitions and
 * runs each one through the panel, then records the reset time under a settings key. A
 * zero-timeout semaphore turns SifirlaAsync into a try-lock, so a second caller gets false at once
 * instead of waiting. DemoSifirlayici is a background service that checks every ten minutes once
 * setup is complete. It resets when this process has not yet finished a reset, when no time is
 * stored, or when the stored time is at least seven days old. Failures are logged and retried on
 * the next tick.
 */
using Erp.Ajan.Ayarlar;
using Erp.Ajan.Veri;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using BorcTakip.App.Resources;
using BorcTakip.Core.Calisma;
using BorcTakip.Core.Demo;
using BorcTakip.Core.Tanimlar;

namespace BorcTakip.App.Altyapi;

/// <summary>
/// Demo kurulumunda tanımları ve çalışma kayıtlarını silip örnek tanımları
/// yeniden kaydeder ve çalıştırır.
/// </summary>
public sealed class DemoTohumu(
    AjanSql sql,
    AjanAyarlari ayarlar,
    DemoKapamaOrtami ortam,
    TanimDeposu tanimlar,
    KapamaPaneli panel,
    TimeProvider saat,
    ILogger<DemoTohumu> log)
{
    /// <summary>
    /// Key for the last reset time, written as round-trip ("O") text and parsed back by
    /// SonSifirlamaAsync.
    /// </summary>
    public const string SonSifirlamaAnahtari = "Demo.SonSifirlama";
    /// <summary>
    /// Minimum age of the last reset before DemoSifirlayici resets again.
    /// </summary>
    public static readonly TimeSpan Aralik = TimeSpan.FromDays(7);
    private const string Kullanici = "demo-admin";
    private readonly SemaphoreSlim _tek = new(1, 1);

    /// <summary>
    /// Set only at the end of a fully successful reset and held in memory, so it starts false in
    /// each process and forces one reset after a restart whatever time is stored.
    /// </summary>
    public bool Hazir { get; private set; }

    public async Task<DateTimeOffset?> SonSifirlamaAsync(CancellationToken ct = default)
    {
        // A missing key falls back to the empty default, which fails to parse and yields null.
        var metin = await ayarlar.MetinAsync(SonSifirlamaAnahtari, "", ct);
        return DateTimeOffset.TryParse(metin, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var deger) ? deger : null;
    }

    public async Task<bool> SifirlaAsync(CancellationToken ct = default)
    {
        // Zero timeout: if another reset holds the lock, this call returns false immediately; the
        // finally block releases only a lock that was taken here.
        if (!await _tek.WaitAsync(0, ct)) return false;
        try
        {
            // A running panel cancels the reset with false, and the lock is still released by the
            // finally block.
            if (panel.Calisiyor) return false;

            const string Onek = "BT";
            // Run rows are deleted before definitions, and the third table is cleared only when it
            // exists.
            await sql.CalistirAsync($"""
                DELETE FROM dbo.{Onek}_KapamaCalisma;
                DELETE FROM dbo.{Onek}_Tanim;
                IF OBJECT_ID(N'dbo.{Onek}_Calisma', N'U') IS NOT NULL DELETE FROM dbo.{Onek}_Calisma;
                """, ct);
            ortam.Sifirla();
            foreach (var tanim in Tanimlar())
            {
                // Any validation error throws, which skips the runs and the timestamp, leaves
                // Hazir unchanged and lets the background service retry later.
                var hatalar = await tanimlar.KaydetAsync(tanim, Kullanici, ct);
                if (hatalar.Count > 0)
                    throw new InvalidOperationException("Demo tanımı kaydedilemedi: " + string.Join(" ", hatalar));
            }
            // A separate loop, so every definition is saved before any of them is run; the fixed
            // ids make the second Tanimlar() call return the same definitions.
            foreach (var tanim in Tanimlar())
            {
                var sonuc = await panel.CalistirAsync(new() { ["tanim"] = tanim.Id.ToString() }, Kullanici, ct);
                // A failed run is only logged (Hata when Ozet is null) and does not stop the
                // reset.
                log.LogInformation("Demo tohumu: {Tanim} → {Durum} {Ozet}", tanim.Ad, sonuc.Durum, sonuc.Ozet ?? sonuc.Hata);
            }
            // The timestamp is written only after all saves and runs have completed.
            await ayarlar.MetinYazAsync(SonSifirlamaAnahtari, saat.GetUtcNow().ToString("O"), ct);
            Hazir = true;
            return true;
        }
        finally { _tek.Release(); }
    }

    /// <summary>
    /// Fixed GUIDs keep the same ids across resets: one single-account direct close, one wildcard
    /// report-only, and one wildcard requiring approval with a 7-day approval window.
    /// </summary>
    public static IReadOnlyList<KapamaTanimi> Tanimlar() =>
    [
        new()
        {
            Id = Guid.Parse("b0c00000-0000-4000-8000-000000000001"), Ad = "Ege Gıda — doğrudan kapama",
            Aciklama = "Tek cari: tahsilat en eski vadeli faturalardan başlayarak kapatılır (Geçmiş ekranından geri alınabilir).",
            Firma = 900, Donem = 1, CariKoduTipi = CariKoduTipi.Tek, CariKodu = "120.01.002", Uygulama = UygulamaKipi.DogrudanKapat,
        },
        new()
        {
            Id = Guid.Parse("b0c00000-0000-4000-8000-000000000002"), Ad = "Bayiler — önizleme",
            Aciklama = "120.01.* bayileri: yalnız rapor üretir, Logo'ya dokunmaz (kapanacakları önceden görmek için).",
            Firma = 900, Donem = 1, CariKoduTipi = CariKoduTipi.Joker, CariKodu = "120.01.*", Uygulama = UygulamaKipi.YalnizRapor,
        },
        new()
        {
            Id = Guid.Parse("b0c00000-0000-4000-8000-000000000003"), Ad = "Yedek parça — onaylı",
            Aciklama = "120.02.* grubu: plan hazırlanır, yetkili onaylayınca kapatılır (Onaylar ekranı).",
            Firma = 900, Donem = 1, CariKoduTipi = CariKoduTipi.Joker, CariKodu = "120.02.*",
            Uygulama = UygulamaKipi.OnayBekle, OnaySuresiGun = 7,
        },
    ];
}

public sealed class DemoSifirlayici(
    DemoTohumu tohum,
    KurulumDurumu kurulum,
    TimeProvider saat,
    ILogger<DemoSifirlayici> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // The timer uses the injected clock, and the first check comes only after the first ten
        // minutes, not at startup.
        using var zamanlayici = new PeriodicTimer(TimeSpan.FromMinutes(10), saat);
        while (await zamanlayici.WaitForNextTickAsync(ct))
        {
            try
            {
                if (!kurulum.Tamam) continue;
                var son = await tohum.SonSifirlamaAsync(ct);
                // Example: with Hazir true and the last reset 6 days 23 hours ago, nothing
                // happens; at exactly 7 days the reset runs.
                if (!tohum.Hazir || son is null || saat.GetUtcNow() - son >= DemoTohumu.Aralik)
                    await tohum.SifirlaAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                // Any other failure is logged and the loop continues; cancellation of the service
                // token ends the service quietly.
                log.LogWarning(ex, "Demo sıfırlaması yapılamadı; sonraki turda yeniden denenecek.");
            }
        }
    }
}
