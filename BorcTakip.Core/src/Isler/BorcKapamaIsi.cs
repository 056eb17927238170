/*
 * Runs a debt-closing job from a scheduled or manual trigger. CalistirAsync reads the job
 * parameters and either undoes an applied run, applies a run that is awaiting approval, or plans a
 * fresh run from a definition. A fresh run reads candidate movements through IKapamaOrtami and
 * plans them with FifoPlanlayici. It then writes at once under a company/period lock, saves a
 * preview, or stores the run as awaiting approval and may also hand it to the _disOnay channel.
 * Status changes go through IKapamaCalismaDeposu.GecisAsync with the status the caller expects; a
 * false return is treated as the run having been handled elsewhere. Every write to the ledger,
 * apply or undo, happens while a lock from KilitAsync is held, and losing that lock cancels the
 * write through a linked token.
 */
namespace BorcTakip.Core.Isler;

using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using BorcTakip.Core.Calisma;
using BorcTakip.Core.Logo;
using BorcTakip.Core.Rapor;
using BorcTakip.Core.Tanimlar;
using Erp.Ajan.Eposta;
using Erp.Ajan.Isler;
using Erp.Ajan.Zamanlama;
using Erp.BorcKapama;
using Microsoft.Extensions.Logging;

/// <summary>
///     Borç kapama motorunu ajan zamanlanmış işine bağlar. Bir çalışma beş aşamadır:
///     plan (Logo'dan oku, FIFO eşleştir) → karar (doğrudan uygula / panelde onay bekle)
///     → uygulama (Logo Objects) → defter kaydı → e-posta raporu.
/// </summary>
public sealed class BorcKapamaIsi : IAjanIsi
{
    /// <summary>
    /// Job code that Kod returns.
    /// </summary>
    public const string IsKodu = "borc-kapama";

    /// <summary>
    /// Replaces the writer's own stop reason in UygulaAsync and GeriAlAsync when the write stopped
    /// and Kayip reports that the lock was lost.
    /// </summary>
    internal const string KilitKaybiMetni =
        "Firma/dönem kilidinin SQL bağlantısı koptu; başka bir yazıcıyla çakışmamak için çalışma durduruldu. Kalan satırları yeniden çalıştırın.";

    /// <summary>İş tanımındaki parametre anahtarları.</summary>
    public static class P
    {
        /// <summary>Çalıştırılacak kapama tanımının kimliği.</summary>
        public const string Tanim = "tanim";

        /// <summary>
        ///     "rapor" verilirse tanımdaki kip yerine yalnız rapor çalıştırılır; yoksa tanımdaki kip
        ///     geçerlidir.
        /// </summary>
        public const string Kip = "kip";

        /// <summary>Bu kipe basılırsa planlama yapılır, kapatılacak miktarlar ölçülür ama Logo'ya hiçbir şey yazılmaz.</summary>
        public const string KipRapor = "rapor";

        /// <summary>
        ///     Onayda olan bir çalışmanın kimliği. Verilirse iş onu doğrudan uygular; verilmezse
        ///     onaya sunar ya da doğrudan uygular (tanıma bağlı).
        /// </summary>
        public const string Onay = "onay";

        /// <summary>Uygulanmış bir kapama çalışmasını geri alır.</summary>
        public const string GeriAl = "geriAl";

        /// <summary>
        ///     Onay bir LogoSurec sürecinden geldi. Verilmezse LogoSurec'te onayda olan bir
        ///     çalışma elle uygulanamaz.
        /// </summary>
        public const string DisOnay = "disOnay";
    }

    /// <summary>
    /// Every timestamp and approval deadline in this class comes from this clock. It falls back to
    /// TimeProvider.System when the constructor gets null.
    /// </summary>
    private readonly TimeProvider _saat;
    private ITanimOkuyucu _tanimlar;
    private IKapamaCalismaDeposu _calismalar;
    private IKapamaOrtami _ortam;
    private Erp.Ajan.Lisans.IAjanLisans _lisans;
    private ILogger<BorcKapamaIsi> _log;
    /// <summary>
    /// Optional. When it is null, approval stays inside the application and DisIptalAsync does
    /// nothing.
    /// </summary>
    private IDisOnayKanali? _disOnay;

    public BorcKapamaIsi(ITanimOkuyucu tanimlar, IKapamaCalismaDeposu calismalar,
                         IKapamaOrtami ortam, Erp.Ajan.Lisans.IAjanLisans lisans,
                         ILogger<BorcKapamaIsi> log, TimeProvider? saat = null,
                         IDisOnayKanali? disOnay = null)
    {
        _tanimlar = tanimlar;
        _calismalar = calismalar;
        _ortam = ortam;
        _lisans = lisans;
        _log = log;
        _disOnay = disOnay;
        _saat = saat ?? TimeProvider.System;
    }

    public string Kod => IsKodu;
    public string Ad => "Borç kapama";

    public string ZamanlamaModulu => "BORCTAKIP.ZAMAN.001";

    public ZamanlamaAyari VarsayilanZamanlama =>
        new(false, ZamanlamaKipi.Aralik, 60, 3, 0, 1, 1, false, 0, -1, -1);

    /// <summary>
    /// The parameters are checked in a fixed order: a valid geriAl wins over onay, and onay wins
    /// over tanim. A value that does not parse as a Guid counts as absent. For example, if both
    /// geriAl and onay hold valid ids, only the undo runs.
    /// </summary>
    public async Task<IsSonucu> CalistirAsync(IsBaglami b, CancellationToken ct)
    {
        if (Guid.TryParse(b.Parametre(P.GeriAl), out var geriAlinacak))
            return await GeriAlAsync(b, geriAlinacak, ct);
        if (Guid.TryParse(b.Parametre(P.Onay), out var onayId))
            return await OnayUygulaAsync(b, onayId, ct);
        if (!Guid.TryParse(b.Parametre(P.Tanim), out var tanimId))
            return IsSonucu.Atla("Tanım belirtilmedi (bu iş tanım ekranından çalıştırılır).");

        var t = await _tanimlar.GetirAsync(tanimId, ct);
        if (t == null) return Hata("Tanım bulunamadı (silinmiş olabilir).");
        // Inactive definitions still run on a manual trigger (Tetik.Elle). Other triggers skip
        // them, and that skip result sets EpostaGonderme.
        if (b.Tetik != Tetik.Elle && !t.Aktif)
            return IsSonucu.Atla("«" + t.Ad + "» pasif.") with { EpostaGonderme = true };

        // All validation messages are joined with single spaces into one error result.
        var sorunlar = t.Dogrula();
        if (sorunlar != null && sorunlar.Count > 0)
            return Hata("«" + t.Ad + "» geçersiz: " + string.Join(" ", sorunlar), t);

        // The kip parameter can only switch a run to report-only. Any other value, or none, keeps
        // the definition's own mode.
        var kip = b.Parametre(P.Kip) == P.KipRapor ? UygulamaKipi.YalnizRapor : t.Uygulama;

        // Direct-close path. The write gate (SQL settings, license, write settings) is checked
        // first, then the lock is taken, and planning happens only after that, so planning and
        // writing share one lock. Failures here are stored as an Hata run record through
        // HataKaydiAsync, which the other paths do not do.
        if (kip == UygulamaKipi.DogrudanKapat)
        {
            var (yazimLogo, engel) = await YazimKapisiAsync(t, ct);
            if (engel != null) return await HataKaydiAsync(b, t, kip, engel);

            var kilit = await KilitAsync(yazimLogo!, t, ct);
            try
            {
                // A null lock means KilitAsync swallowed a failure, which is reported as busy. The
                // check sits inside try, so the finally block runs and skips disposal.
                if (kilit == null) return await HataKaydiAsync(b, t, kip, MesgulMetni(t.Firma, t.Donem));

                var (yazimPlani, yazimHatasi) = await PlanAsync(yazimLogo!, t, ct);
                if (yazimHatasi != null) return yazimHatasi;

                var yazimCalismasi = Yeni(b, t, kip, yazimPlani!, yazimLogo!);
                // A plan with no matches is recorded as an empty run, and nothing is written.
                if (yazimPlani!.EslesmeSayisi == 0) return await BosAsync(b, t, yazimPlani, yazimCalismasi, ct);
                // UygulaAsync only links its cancellation to the lock. Disposing the lock remains
                // the job of the finally block below.
                return await UygulaAsync(t, yazimLogo!, yazimPlani, yazimCalismasi, kilit, ct);
            }
            finally
            {
                if (kilit != null) await kilit.DisposeAsync();
            }
        }

        // The report-only and approval paths need only the SQL settings. They take no lock and
        // need neither the license nor the write settings.
        var (logo, logoHatasi) = await LogoAsync(t, ct);
        if (logoHatasi != null) return logoHatasi;

        var (plan, planHatasi) = await PlanAsync(logo!, t, ct);
        if (planHatasi != null) return planHatasi;

        var cal = Yeni(b, t, kip, plan!, logo!);
        if (plan!.EslesmeSayisi == 0) return await BosAsync(b, t, plan, cal, ct);

        if (kip == UygulamaKipi.YalnizRapor)
        {
            // The preview is stored with its plan only, with no result and no undo data.
            // EpostaGonderme is set only for manual triggers.
            await _calismalar.KaydetAsync(cal with { Durum = CalismaDurumu.Onizleme }, new KapamaCalismaVerisi(plan, null, null), ct);
            return Rapor(IsDurumu.Basarili, t, cal, KapamaRaporu.OnizlemeOlustur(plan), plan.Atlananlar, "Önizleme (kapanacak)")
                with { EpostaGonderme = b.Tetik == Tetik.Elle };
        }

        // The deadline is local now plus OnaySuresiGun days; with 3 days, a run created at 10:00
        // expires at 10:00 three days later. The run is saved before OnayaSunAsync so that its
        // GecisAsync finds it in OnayBekliyor.
        var sonTarih = _saat.GetLocalNow().AddDays(t.OnaySuresiGun);
        cal = cal with { Durum = CalismaDurumu.OnayBekliyor, OnaySonTarih = sonTarih };
        await _calismalar.KaydetAsync(cal, new KapamaCalismaVerisi(plan, null, null), ct);
        (cal, var sunumNotu) = await OnayaSunAsync(cal, t, ct);
        return Rapor(IsDurumu.Uyari, t, cal, KapamaRaporu.OnizlemeOlustur(plan), plan.Atlananlar, "Onay bekleyen kapama", sunumNotu);
    }

    /// <summary>
    /// Returns the run as it is now stored, plus a sentence for the report. Without a channel it
    /// returns the in-app approval message. A channel failure other than cancellation is logged and
    /// turned into a warning, so the run can still be approved inside the application.
    /// </summary>
    private async Task<(KapamaCalismasi, string)> OnayaSunAsync(KapamaCalismasi c, KapamaTanimi t, CancellationToken ct)
    {
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        var sonTarih = c.OnaySonTarih!.Value;
        // Formats the deadline with tr-TR culture as day.month.year hour:minute.
        var bekliyor = string.Create(tr, $"Onay bekliyor — panelde «Onay bekleyenler»den onaylayın ({sonTarih:dd.MM.yyyy HH:mm}'e kadar).");
        if (_disOnay == null) return (c, bekliyor);

        DisOnayBaslatma baslatma;
        try
        {
            baslatma = await _disOnay.BaslatAsync(c, t, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "«{Tanim}» çalışması {Id} LogoSurec'e sunulamadı; onay uygulama içinde.", t.Ad, c.Id);
            baslatma = new DisOnayBaslatma(null, null, "LogoSurec'e gönderilemedi: " + ex.Message);
        }

        // If the channel returned a process id, the id is stored only if the run is still
        // OnayBekliyor. If that transition fails, the new external process is cancelled and the
        // unchanged run is returned with the in-app message.
        if (baslatma.SurecId is int surecId)
        {
            var sunulan = c with
            {
                LogoSurecId = surecId,
                LogoSurecUrl = baslatma.SurecUrl,
                Not = $"LogoSurec'te onayda (süreç #{surecId})."
            };
            if (await _calismalar.GecisAsync(sunulan, CalismaDurumu.OnayBekliyor, ct))
            {
                _log.LogInformation("«{Tanim}» çalışması {Id} LogoSurec'te onaya sunuldu (süreç #{Surec}).", t.Ad, c.Id, surecId);
                return (sunulan, string.Create(tr,
                    $"LogoSurec'te onaya sunuldu (süreç #{surecId}); karar LogoSurec'ten gelir ({sonTarih:dd.MM.yyyy HH:mm}'e kadar)."));
            }

            await DisIptalAsync(surecId, "BorcTakip'te çalışma onaya sunulurken durumu değişti.");
            return (c, bekliyor);
        }

        // The channel gave no process id and no warning, so the in-app message stands alone.
        if (baslatma.Uyari == null) return (c, bekliyor);

        // The warning note is stored only if the run is still awaiting approval. The returned text
        // carries the warning either way.
        var uyarili = c with { Not = "LogoSurec'e ulaşılamadı; onay uygulama içinde. " + baslatma.Uyari };
        if (await _calismalar.GecisAsync(uyarili, CalismaDurumu.OnayBekliyor, ct)) c = uyarili;
        return (c, bekliyor + " LogoSurec'e ulaşılamadı: " + baslatma.Uyari);
    }

    /// <summary>
    /// Does nothing without a channel or a process id. It passes CancellationToken.None so the
    /// cancel is still sent after the caller's token has fired. Failures are logged and never
    /// thrown.
    /// </summary>
    private async Task DisIptalAsync(int? surecId, string gerekce)
    {
        if (_disOnay == null || surecId is not int id) return;
        try
        {
            await _disOnay.IptalAsync(id, gerekce, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "LogoSurec süreci #{Surec} iptal edilemedi ({Gerekce}).", id, gerekce);
        }
    }

    /// <summary>
    /// Tells whether a fresh run would produce a new plan. For writing definitions it first
    /// requires the license and the write settings. Any gate, read or planning failure gives false.
    /// Otherwise it compares the plan fingerprint with the latest run of this definition in the
    /// statuses chosen below. When no such run exists, the null fingerprint differs, so the result
    /// is true unless the computed fingerprint is itself null.
    /// </summary>
    public async Task<bool> YeniAdayVarMiAsync(KapamaTanimi t, CancellationToken ct)
    {
        if (t.YaziyorMu && (!await _lisans.ModulAcikAsync("BORCTAKIP.KAPAMA.001", ct) ||
                            !(await _ortam.LogoAsync(ct)).YazimHazir)) return false;

        var (logo, logoHatasi) = await LogoAsync(t, ct);
        if (logoHatasi != null) return false;

        var (plan, planHatasi) = await PlanAsync(logo!, t, ct);
        if (planHatasi != null || plan!.EslesmeSayisi == 0) return false;

        // Report-only definitions compare against previews. Approval definitions also count
        // rejected runs, so an identical plan that was rejected gives false. Direct-close
        // definitions compare against applied, partially applied and interrupted runs.
        CalismaDurumu[] durumlar = t.Uygulama switch
        {
            UygulamaKipi.YalnizRapor => new[] { CalismaDurumu.Onizleme },
            UygulamaKipi.OnayBekle => new[]
            {
                CalismaDurumu.OnayBekliyor, CalismaDurumu.Reddedildi, CalismaDurumu.Uygulandi, CalismaDurumu.KismiUygulandi
            },
            _ => new[] { CalismaDurumu.Uygulandi, CalismaDurumu.KismiUygulandi, CalismaDurumu.YaridaKaldi }
        };

        return (await _calismalar.SonAsync(t.Id, durumlar, ct))?.ParmakIzi != PlanParmakIzi.Hesapla(plan);
    }

    /// <summary>
    /// Sweeps every run awaiting approval with one shared 'now'. A run that OnayEngeliAsync blocks
    /// moves to the status it returns. Only successful transitions are counted, and only those
    /// cancel the external process.
    /// </summary>
    public async Task<int> BekleyenOnaylariDuzenleAsync(CancellationToken ct)
    {
        var simdi = _saat.GetLocalNow();
        var sayi = 0;
        foreach (var c in await _calismalar.DurumdakilerAsync(CalismaDurumu.OnayBekliyor, ct))
        {
            var neden = await OnayEngeliAsync(c, simdi, ct);
            if (neden == null) continue;

            if (await _calismalar.GecisAsync(c with { Durum = neden.Value.Durum, Not = neden.Value.Not }, CalismaDurumu.OnayBekliyor, ct))
            {
                sayi++;
                await DisIptalAsync(c.LogoSurecId, "BorcTakip: " + neden.Value.Not);
            }
        }

        return sayi;
    }

    /// <summary>
    /// Returns false when the run is missing or not awaiting approval. It also returns false when
    /// the run has an external process id and disOnay is false, so such runs can only be rejected
    /// through the external path. The note holds the user, or "?" when it is null, and the trimmed
    /// reason after a dash when one is given.
    /// </summary>
    public async Task<bool> ReddetAsync(Guid calismaId, string kullanici, string? neden, CancellationToken ct = default, bool disOnay = false)
    {
        var c = await _calismalar.GetirAsync(calismaId, ct);
        if (c == null || c.Durum != CalismaDurumu.OnayBekliyor) return false;
        if (c.LogoSurecId.HasValue && !disOnay) return false;

        return await _calismalar.GecisAsync(c with
        {
            Durum = CalismaDurumu.Reddedildi, Onaylayan = kullanici, OnayZamani = _saat.GetLocalNow(),
            Not = "Reddeden: " + (kullanici ?? "?") +
                  (string.IsNullOrWhiteSpace(neden) ? "" : " — " + neden.Trim())
        }, CalismaDurumu.OnayBekliyor, ct);
    }

    /// <summary>
    /// UygulaAsync stores Uygulaniyor before writing and replaces it once the write returns or
    /// throws the busy exception. A run still in Uygulaniyor here therefore never had its outcome
    /// recorded. Each one moves to YaridaKaldi, and only successful transitions are logged and
    /// counted.
    /// </summary>
    public async Task<int> YaridaKalanlariIsaretleAsync(CancellationToken ct)
    {
        var sayi = 0;
        foreach (var c in await _calismalar.DurumdakilerAsync(CalismaDurumu.Uygulaniyor, ct))
        {
            if (!await _calismalar.GecisAsync(c with
            {
                Durum = CalismaDurumu.YaridaKaldi,
                Not = "Servis Logo'ya yazım sırasında durdu; hangi satırların kapandığı kaydedilemedi. Logo'da elle inceleyin (otomatik geri alma yok)."
            }, CalismaDurumu.Uygulaniyor, ct)) continue;
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_log, "«{Tanim}» çalışması {Id} yazım sırasında yarıda kalmış.", c.TanimAdi, c.Id);
            sayi++;
        }

        return sayi;
    }

    /// <summary>
    ///     Uygulama anında hâlâ geçerli olmayan onay (süre doldu, tanım/kip değişti) —
    ///     yoksa null.
    /// </summary>
    private async Task<(CalismaDurumu Durum, string Not)?> OnayEngeliAsync(KapamaCalismasi c, DateTimeOffset simdi, CancellationToken ct)
    {
        // The checks run in order and the first match wins. The deadline counts as reached when it
        // is equal to now. Expiry gives SuresiDoldu; every definition change gives Reddedildi.
        if (c.OnaySonTarih is { } sonTarih && sonTarih <= simdi)
            return (CalismaDurumu.SuresiDoldu, "Onay süresi doldu.");

        var t = await _tanimlar.GetirAsync(c.TanimId, ct);
        if (t == null)
            return (CalismaDurumu.Reddedildi, "Tanım silindi; bekleyen onay iptal edildi.");
        if (!t.Aktif)
            return (CalismaDurumu.Reddedildi, "Tanım pasifleştirildi; bekleyen onay iptal edildi.");
        if (t.Uygulama != UygulamaKipi.OnayBekle)
            return (CalismaDurumu.Reddedildi, "Tanımın uygulama kipi değişti; bekleyen onay iptal edildi.");
        // The stored plan was built for the run's company and period, so a definition pointed
        // elsewhere cannot approve it.
        if (t.Firma != c.Firma || t.Donem != c.Donem)
            return (CalismaDurumu.Reddedildi, "Tanımın firma/dönemi değişti; bekleyen onay iptal edildi.");

        return null;
    }

    /// <summary>
    /// Applies an approved run. It checks the run status, the external ownership and
    /// OnayEngeliAsync. It then takes the write gate and the lock, plans again, and writes only if
    /// the new plan's fingerprint equals the approved one. Every failure before the claim leaves
    /// the run awaiting approval.
    /// </summary>
    private async Task<IsSonucu> OnayUygulaAsync(IsBaglami b, Guid onayId, CancellationToken ct)
    {
        var c = await _calismalar.GetirAsync(onayId, ct);
        if (c == null) return Hata("Onaylanacak çalışma bulunamadı.");
        if (c.Durum != CalismaDurumu.OnayBekliyor)
            return Hata($"Çalışma onay beklemiyor (durum: {c.Durum}); zaten işlenmiş olabilir.");
        // Runs tracked by an external process can be applied only when the disOnay parameter is
        // present, whatever its value.
        if (c.LogoSurecId is int surecId && b.Parametre(P.DisOnay) == null)
            return Hata($"Bu kapama LogoSurec'te onayda (süreç #{surecId}); karar LogoSurec'ten gelir.");

        var simdi = _saat.GetLocalNow();
        // The blocked status is stored. The external process is cancelled only when that
        // transition succeeded and the call did not carry disOnay. The result is a warning without
        // report or e-mail groups.
        if (await OnayEngeliAsync(c, simdi, ct) is { } engel)
        {
            if (await _calismalar.GecisAsync(c with { Durum = engel.Durum, Not = engel.Not }, CalismaDurumu.OnayBekliyor, ct) &&
                b.Parametre(P.DisOnay) == null)
                await DisIptalAsync(c.LogoSurecId, "BorcTakip: " + engel.Not);
            return new IsSonucu(IsDurumu.Uyari, $"«{c.TanimAdi}»: {engel.Not} Uygulanmadı.", null, null, null, null, null, null, null, false);
        }

        // OnayEngeliAsync has just read this definition and found it present, active and in
        // approval mode.
        var t = (await _tanimlar.GetirAsync(c.TanimId, ct))!;
        var (logo, yazimEngeli) = await YazimKapisiAsync(t, ct);
        if (yazimEngeli != null) return Hata(yazimEngeli + " Onay beklemeye devam ediyor.", t);

        var kilit = await KilitAsync(logo!, t, ct);
        try
        {
            if (kilit == null) return Hata(MesgulMetni(t.Firma, t.Donem) + " Onay beklemeye devam ediyor.", t);

            // The approved plan is never applied as stored. It is planned again under the lock,
            // and only the fingerprints tie the two plans together.
            var (plan, planHatasi) = await PlanAsync(logo!, t, ct);
            if (planHatasi != null) return planHatasi;

            var yeni = Yeni(b, t, UygulamaKipi.OnayBekle, plan!, logo!) with { OncekiCalisma = c.Id };
            // The movements changed after approval. The old run becomes PlanDegisti and points to
            // this job's run, and the new plan is stored and offered for approval, or recorded as
            // empty. Nothing is written.
            if (yeni.ParmakIzi != c.ParmakIzi)
            {
                if (!await _calismalar.GecisAsync(c with
                    {
                        Durum = CalismaDurumu.PlanDegisti, SonrakiCalisma = b.CalismaId,
                        Not = "Onay anında Logo'daki hareketler değişmişti; yeni plan onaya sunuldu."
                    }, CalismaDurumu.OnayBekliyor, ct))
                    return Hata("Onay bu sırada başka bir çalışmada işlendi.", t);

                if (plan!.EslesmeSayisi == 0) return await BosAsync(b, t, plan, yeni, ct);

                yeni = yeni with { Durum = CalismaDurumu.OnayBekliyor, OnaySonTarih = simdi.AddDays(t.OnaySuresiGun) };
                await _calismalar.KaydetAsync(yeni, new KapamaCalismaVerisi(plan, null, null), ct);
                (yeni, var sunumNotu) = await OnayaSunAsync(yeni, t, ct);
                return Rapor(IsDurumu.Uyari, t, yeni, KapamaRaporu.OnizlemeOlustur(plan), plan.Atlananlar,
                             "Plan değişti — yeniden onay gerekli",
                             "Onay anında Logo'daki açık hareketler değişmişti; eski plan UYGULANMADI. Yeni plan onaya sunuldu. " + sunumNotu);
            }

            // Claims the approval by moving OnayBekliyor to Onaylandi before any write. A second
            // apply of the same run loses this transition and writes nothing. SonrakiCalisma and
            // OncekiCalisma link the two runs in both directions.
            if (!await _calismalar.GecisAsync(c with
                {
                    Durum = CalismaDurumu.Onaylandi, Onaylayan = b.Kullanici, OnayZamani = simdi, SonrakiCalisma = b.CalismaId
                }, CalismaDurumu.OnayBekliyor, ct))
                return Hata("Onay bu sırada başka bir çalışmada işlendi; ikinci kez uygulanmadı.", t);

            // The new run takes the approver and approval time so that its record shows who
            // allowed the write.
            return await UygulaAsync(t, logo!, plan!, yeni with { Onaylayan = b.Kullanici, OnayZamani = simdi }, kilit, ct);
        }
        finally
        {
            if (kilit != null) await kilit.DisposeAsync();
        }
    }

    /// <summary>
    /// Writes a plan under a held lock and records the outcome. The caller keeps ownership of the
    /// lock and disposes it.
    /// </summary>
    private async Task<IsSonucu> UygulaAsync(KapamaTanimi t, LogoAyarlari logo, KapamaPlani plan, KapamaCalismasi c,
                                             IAsyncDisposable kilit, CancellationToken ct)
    {
        // Stored before any write with CancellationToken.None, so the Uygulaniyor marker exists
        // even if the caller has already cancelled. YaridaKalanlariIsaretleAsync looks for this
        // marker.
        c = c with { Durum = CalismaDurumu.Uygulaniyor };
        await _calismalar.KaydetAsync(c, new KapamaCalismaVerisi(plan, null, null), CancellationToken.None);

        // Cancels the writer when the caller cancels or when the lock reports that it was lost.
        using var yazim = Bagla(kilit, ct);
        UygulamaSonucu sonuc;
        try
        {
            sonuc = await BorcKapamaUygulayici.UygulaAsync(plan, t.Firma, t.Donem, _ortam.Kapatici(logo, t),
                                                           new UygulamaSecenekleri
                                                           {
                                                               TarihBaslangic = t.TarihBaslangic, TarihBitis = t.TarihBitis,
                                                               DovizliKapamaIzni = t.DovizliKapama
                                                           },
                                                           _ortam.Goruntu(logo, t), yazim.Token);
            // A stop caused by losing the lock reports KilitKaybiMetni instead of the writer's own
            // reason.
            if (sonuc.Durduruldu && Kayip(kilit))
                sonuc = sonuc with { DurmaNedeni = KilitKaybiMetni };
        }
        catch (BorcKapamaMesgulException e)
        {
            // Busy exception: the run is stored as Hata with no data and no result.
            await _calismalar.KaydetAsync(c with { Durum = CalismaDurumu.Hata, Not = e.Message }, null, CancellationToken.None);
            return Hata(e.Message, t);
        }

        var rapor = KapamaRaporu.SonucOlustur(sonuc);
        var sorunlu = sonuc.Durduruldu || rapor.Sorunlar.Count > 0;
        // No closed rows plus any problem gives Hata. Problems with at least one closed row give
        // KismiUygulandi, and no problems gives Uygulandi. For example, 5 rows closed and then a
        // stop gives KismiUygulandi, while 0 rows with no stop and no problems gives Uygulandi.
        var durum = sonuc.KapananSatir == 0 && sorunlu ? CalismaDurumu.Hata
                    : sorunlu ? CalismaDurumu.KismiUygulandi
                    : CalismaDurumu.Uygulandi;

        c = c with
        {
            Durum = durum, KapatilanToplam = rapor.ToplamKapatilan, KapatilanSatir = sonuc.KapananSatir, Not = sonuc.DurmaNedeni
        };
        // Stores the plan together with SaklanacakSonuc.Olustur(sonuc). GeriAlAsync refuses a run
        // whose stored data yields no application result.
        await _calismalar.KaydetAsync(c, new KapamaCalismaVerisi(plan, SaklanacakSonuc.Olustur(sonuc), null), CancellationToken.None);
        _log.LogInformation("«{Tanim}» uygulandı: {Satir} alacak satırı kapandı, toplam {Tutar}, sorun {Sorun}, durdu {Durdu}",
                            t.Ad, sonuc.KapananSatir, rapor.ToplamKapatilan, rapor.Sorunlar.Count, sonuc.Durduruldu);

        // A stop always makes the job an error, even when the run itself is KismiUygulandi.
        var isDurumu = durum == CalismaDurumu.Hata || sonuc.Durduruldu ? IsDurumu.Hata
                       : rapor.Sorunlar.Count > 0 ? IsDurumu.Uyari
                       : IsDurumu.Basarili;
        return Rapor(isDurumu, t, c, rapor, plan.Atlananlar, "Kapama sonucu (kapatılan)",
                     sonuc.DurmaNedeni != null ? "Çalışma durdu: " + sonuc.DurmaNedeni : null);
    }

    /// <summary>
    /// Undoes an applied run. KismiGeriAlindi is accepted, so a partial undo can be run again. Each
    /// attempt needs the license, the write settings, the same SQL server and database the run
    /// recorded, and the lock.
    /// </summary>
    private async Task<IsSonucu> GeriAlAsync(IsBaglami b, Guid id, CancellationToken ct)
    {
        var c = await _calismalar.GetirAsync(id, ct);
        if (c == null) return Hata("Geri alınacak çalışma bulunamadı.");
        if (c.Durum is not (CalismaDurumu.Uygulandi or CalismaDurumu.KismiUygulandi or CalismaDurumu.KismiGeriAlindi))
            return Hata($"Bu çalışma geri alınamaz (durum: {c.Durum}).");

        var veri = await _calismalar.VeriAsync(id, ct);
        var uygulama = veri?.UygulamaSonucu();
        if (veri == null || uygulama == null) return Hata("Çalışmanın uygulama kaydı yok; geri alma yapılamaz.");

        // Deleted definitions are included. The company and period come from the run, not from the
        // current definition. CanliOnayFirma is kept only when it equals the run's company, and
        // becomes null otherwise.
        var tanim = await _tanimlar.GetirSilinenDahilAsync(c.TanimId, ct);
        if (tanim == null) return Hata("Tanım bulunamadı.");

        var t = tanim with
        {
            Firma = c.Firma, Donem = c.Donem,
            CanliOnayFirma = tanim.CanliOnayFirma == c.Firma ? c.Firma : null
        };

        // The license and YazimHazir are checked here directly, not through YazimKapisiAsync.
        if (!await _lisans.ModulAcikAsync("BORCTAKIP.KAPAMA.001", ct))
            return Hata("Geri alma lisans gerektirir (BORCTAKIP.KAPAMA.001).", tanim);

        var logo = await _ortam.LogoAsync(ct);
        if (!logo.YazimHazir)
            return Hata("Logo Objects kullanıcısı ve lisansör ayarlı değil (Ayarlar → Logo).", tanim);

        // Applies only to runs that recorded a server. Server and database are compared trimmed
        // and case-insensitively, so " SRV1 " matches "srv1". Any difference refuses the undo.
        var baglanti = logo.Baglanti(t);
        if (c.LogoSunucu != null &&
            (!Ayni(c.LogoSunucu, baglanti.SqlSunucu) || !Ayni(c.LogoVeritabani, baglanti.SqlVeritabani)))
            return Hata($"Logo bağlantısı çalışmadan sonra değişmiş (çalışma: {c.LogoSunucu}/{c.LogoVeritabani}, şimdi: {baglanti.SqlSunucu}/{baglanti.SqlVeritabani}); " +
                        "geri alma başka veritabanına yapılmaz.", tanim);

        var kilit = await KilitAsync(logo, t, ct);
        try
        {
            if (kilit == null) return Hata(MesgulMetni(c.Firma, c.Donem), tanim);

            using var yazim = Bagla(kilit, ct);
            GeriAlmaSonucu sonuc;
            try
            {
                sonuc = await BorcKapamaGeriAlici.GeriAlAsync(uygulama, c.Firma, c.Donem, _ortam.Kapatici(logo, t),
                                                              _ortam.Goruntu(logo, t), yazim.Token);
                if (sonuc.Durduruldu && Kayip(kilit))
                    sonuc = sonuc with { DurmaNedeni = KilitKaybiMetni };
            }
            catch (BorcKapamaMesgulException e)
            {
                return Hata(e.Message, tanim);
            }

            // The undo counts as complete only when nothing stopped. Every account must be
            // GeriAlindi or skipped with a text containing "zaten", so an account that was already
            // reverted does not block completion.
            var tamam = !sonuc.Durduruldu &&
                        sonuc.Cariler.All(x => x.Durum == GeriAlmaDurumu.GeriAlindi ||
                                               x.Durum == GeriAlmaDurumu.Atlandi &&
                                               (x.Aciklama?.Contains("zaten", StringComparison.Ordinal) ?? false));

            // Each attempt is appended to GeriAlmalar, so earlier attempts are kept. The record is
            // saved with CancellationToken.None so the outcome is stored after a cancel, and the
            // note names this job's run id and user.
            await _calismalar.KaydetAsync(
                c with
                {
                    Durum = tamam ? CalismaDurumu.GeriAlindi : CalismaDurumu.KismiGeriAlindi,
                    Not = $"Geri alma: {b.CalismaId} ({b.Kullanici})"
                },
                veri with { GeriAlmalar = [.. (veri.GeriAlmalar ?? Array.Empty<GeriAlmaSonucu>()), sonuc] },
                CancellationToken.None);

            // The summary counts reverted accounts against all accounts, for example 3/5. Complete
            // gives Basarili, stopped gives Hata, and anything else gives Uyari.
            var govde = KapamaRaporHtml.GeriAlma(c, sonuc, tanim.UnvanMaskele);
            var ozet = $"«{c.TanimAdi}» geri alma: {sonuc.Cariler.Count(x => x.Durum == GeriAlmaDurumu.GeriAlindi)}/{sonuc.Cariler.Count} cari geri alındı.";
            var isDurumu = tamam ? IsDurumu.Basarili : sonuc.Durduruldu ? IsDurumu.Hata : IsDurumu.Uyari;
            return new IsSonucu(isDurumu, ozet, govde, null, null,
                                new Dictionary<string, string> { ["tanim"] = c.TanimAdi },
                                null, govde, tanim.EpostaGruplari, false);
        }
        finally
        {
            if (kilit != null) await kilit.DisposeAsync();
        }
    }

    /// <summary>
    /// Gate for the read-only paths: only the SQL settings must be ready.
    /// </summary>
    private async Task<(LogoAyarlari?, IsSonucu?)> LogoAsync(KapamaTanimi t, CancellationToken ct)
    {
        var logo = await _ortam.LogoAsync(ct);
        if (logo.SqlHazir) return (logo, null);
        return (null, Hata("Logo bağlantısı yapılandırılmamış (Ayarlar → Logo).", t));
    }

    /// <summary>
    /// Checks the SQL settings, then the license, then the write settings, and returns the first
    /// failing reason. The settings come back only when all three pass.
    /// </summary>
    private async Task<(LogoAyarlari?, string?)> YazimKapisiAsync(KapamaTanimi t, CancellationToken ct)
    {
        var logo = await _ortam.LogoAsync(ct);
        if (!logo.SqlHazir)
            return (null, "Logo bağlantısı yapılandırılmamış (Ayarlar → Logo).");
        if (!await _lisans.ModulAcikAsync("BORCTAKIP.KAPAMA.001", ct))
            return (null, "Logo'ya yazım lisans gerektirir (BORCTAKIP.KAPAMA.001); önizleme lisanssız kullanılabilir.");
        if (!logo.YazimHazir)
            return (null, "Logo Objects kullanıcısı ve lisansör (LoginEx uzantısı) ayarlı değil (Ayarlar → Logo).");
        return (logo, null);
    }

    /// <summary>
    /// Returns null on any failure except cancellation, and callers treat null as busy.
    /// Cancellation propagates to the caller.
    /// </summary>
    private async Task<IAsyncDisposable?> KilitAsync(LogoAyarlari logo, KapamaTanimi t, CancellationToken ct)
    {
        try
        {
            return await _ortam.KilitAsync(logo, t, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogError(ex, "Firma/dönem kilidi alınamadı");
            return null;
        }
    }

    /// <summary>
    /// Only locks that implement IKilitIzleme can report loss; any other lock never counts as lost.
    /// </summary>
    private static bool Kayip(IAsyncDisposable kilit) =>
        kilit is IKilitIzleme izleme && izleme.Kayboldu.IsCancellationRequested;

    /// <summary>
    /// The returned source must be disposed; both callers use using.
    /// </summary>
    private static CancellationTokenSource Bagla(IAsyncDisposable kilit, CancellationToken ct) =>
        kilit is IKilitIzleme izleme
            ? CancellationTokenSource.CreateLinkedTokenSource(ct, izleme.Kayboldu)
            : CancellationTokenSource.CreateLinkedTokenSource(ct);

    private static string MesgulMetni(int firma, int donem) =>
        $"Firma {firma} dönem {donem} için başka bir borç kapama çalışıyor (BorcTakip ya da WizLog) ya da kilit alınamadı.";

    /// <summary>
    /// Reads candidates, plans them with FifoPlanlayici.Planla and DovizAyrimi, then narrows the
    /// result with Kapsam. Any failure except cancellation is logged and returned as an error
    /// result with the exception message.
    /// </summary>
    private async Task<(KapamaPlani?, IsSonucu?)> PlanAsync(LogoAyarlari logo, KapamaTanimi t, CancellationToken ct)
    {
        try
        {
            var adaylar = await _ortam.AdaylarAsync(logo, t, ct);
            return (Kapsam(FifoPlanlayici.Planla(adaylar, t.DovizAyrimi), t), null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogError(ex, "«{Tanim}» adayları okunamadı", t.Ad);
            return (null, Hata("Logo'dan aday hareketler okunamadı: " + ex.Message, t));
        }
    }

    /// <summary>
    /// Returns the same plan when DovizliKapama is on or every account is TL-only, which includes
    /// an empty plan. Otherwise only TL-only accounts remain, and each other account is added after
    /// the existing skipped entries with a reason. For example, 4 accounts with 1 foreign-currency
    /// account give 3 kept and 1 more skipped. DovizAyrimi is carried over.
    /// </summary>
    internal static KapamaPlani Kapsam(KapamaPlani plan, KapamaTanimi t)
    {
        if (t.DovizliKapama || plan.Cariler.All(c => c.YalnizTl)) return plan;

        var dovizli = plan.Cariler.Where(c => !c.YalnizTl).ToList();
        var yalnizTl = plan.Cariler.Where(c => c.YalnizTl).ToList();
        return new KapamaPlani(yalnizTl,
                               [
                                   .. plan.Atlananlar,
                                   .. dovizli.Select(c => new AtlananCari(c.CariRef, c.CariKodu, c.Doviz,
                                                                          "Dövizli cari (tanımda dövizli kapama kapalı)."))
                               ],
                               plan.DovizAyrimi);
    }

    private async Task<IsSonucu> BosAsync(IsBaglami b, KapamaTanimi t, KapamaPlani plan, KapamaCalismasi c, CancellationToken ct)
    {
        // The empty plan is still stored so YeniAdayVarMiAsync can compare fingerprints against
        // this run.
        await _calismalar.KaydetAsync(c with { Durum = CalismaDurumu.Bos }, new KapamaCalismaVerisi(plan, null, null), ct);
        // The last argument is true for manual triggers or when BosCalismadaEposta is off.
        return new IsSonucu(IsDurumu.Basarili, "«" + t.Ad + "»: kapatılacak hareket yok.", null, null, null, Degerler(t, c),
                            null, null, t.EpostaGruplari, b.Tetik == Tetik.Elle || !t.BosCalismadaEposta);
    }

    /// <summary>
    /// Stores a minimal run with no plan, fingerprint or data, using CancellationToken.None so the
    /// failure is recorded even after a cancel.
    /// </summary>
    private async Task<IsSonucu> HataKaydiAsync(IsBaglami b, KapamaTanimi t, UygulamaKipi kip, string neden)
    {
        await _calismalar.KaydetAsync(new KapamaCalismasi
        {
            Id = b.CalismaId, TanimId = t.Id, TanimAdi = t.Ad, Firma = t.Firma, Donem = t.Donem,
            Tetik = b.Tetik.ToString(), Kullanici = b.Kullanici, Kip = kip, Durum = CalismaDurumu.Hata,
            Olusturma = _saat.GetLocalNow(), Not = neden
        }, null, CancellationToken.None);
        return Hata(neden, t);
    }

    /// <summary>
    /// CariSayisi counts only accounts with at least one match. The recorded server and database
    /// are what GeriAlAsync later compares against.
    /// </summary>
    private KapamaCalismasi Yeni(IsBaglami b, KapamaTanimi t, UygulamaKipi kip, KapamaPlani plan, LogoAyarlari logo)
    {
        var baglanti = logo.Baglanti(t);
        return new KapamaCalismasi
        {
            Id = b.CalismaId, TanimId = t.Id, TanimAdi = t.Ad, Firma = t.Firma, Donem = t.Donem,
            Tetik = b.Tetik.ToString(), Kullanici = b.Kullanici, Kip = kip,
            ParmakIzi = PlanParmakIzi.Hesapla(plan),
            CariSayisi = plan.Cariler.Count(c => c.Eslesmeler.Count > 0),
            EslesmeSayisi = plan.EslesmeSayisi, KapanacakToplam = plan.KapanacakToplam,
            Olusturma = _saat.GetLocalNow(),
            LogoSunucu = baglanti.SqlSunucu, LogoVeritabani = baglanti.SqlVeritabani
        };
    }

    /// <summary>
    /// The summary line reads as a preview or as a result depending on r.Onizleme. The problem
    /// count is added only when it is above zero. The Excel attachment includes the skipped
    /// accounts.
    /// </summary>
    private static IsSonucu Rapor(IsDurumu d, KapamaTanimi t, KapamaCalismasi c, KapamaRaporu r,
                                  IReadOnlyList<AtlananCari> atlanan, string baslik, string? not = null)
    {
        var govde = KapamaRaporHtml.Olustur(t, c, r, baslik, not);
        var ozet = r.Onizleme
                       ? $"«{t.Ad}»: {r.CariOzetleri.Count} caride {Para(r.ToplamKapatilan)} kapanacak ({c.EslesmeSayisi} eşleşme)."
                       : $"«{t.Ad}»: {r.CariOzetleri.Count} caride {Para(r.ToplamKapatilan)} kapatıldı" +
                         (r.Sorunlar.Count > 0 ? $", {r.Sorunlar.Count} sorun." : ".");
        var ek = new EpostaEki(KapamaRaporExcel.DosyaAdi(c),
                               "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                               KapamaRaporExcel.Olustur(t, c, r, atlanan));
        return new IsSonucu(d, ozet, govde, [ek], null, Degerler(t, c), null, govde, t.EpostaGruplari, false);
    }

    /// <summary>
    /// The company is padded to three digits, so 5 becomes "005". The amount is the planned
    /// KapanacakToplam, not the closed total.
    /// </summary>
    private static Dictionary<string, string> Degerler(KapamaTanimi t, KapamaCalismasi c) => new()
    {
        ["tanim"] = t.Ad,
        ["firma"] = t.Firma.ToString("000", CultureInfo.InvariantCulture),
        ["kip"] = c.Kip.ToString(),
        ["cari"] = c.CariSayisi.ToString(CultureInfo.InvariantCulture),
        ["tutar"] = Para(c.KapanacakToplam)
    };

    /// <summary>
    /// tr-TR uses a dot for thousands and a comma for decimals, so 1234567.5 becomes
    /// "1.234.567,50".
    /// </summary>
    internal static string Para(decimal d) => d.ToString("#,##0.00", CultureInfo.GetCultureInfo("tr-TR"));

    private static bool Ayni(string? a, string? b) =>
        string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The reason is both the summary and the error text. E-mail groups are included only when a
    /// definition is given.
    /// </summary>
    private static IsSonucu Hata(string neden, KapamaTanimi? t = null) =>
        new(IsDurumu.Hata, neden, null, null, null, null, neden, null, t?.EpostaGruplari, false);
}
