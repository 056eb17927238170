/*
 * Undoes the debt closures that one run recorded, one cari at a time. It asks Logo to roll back
 * single payment rows, then reads the cari again to check the result. GeriAlAsync goes through the
 * caris in reverse closing order. It skips any cari whose snapshot, currency columns, failed calls
 * or earlier partial closures make an automatic rollback unreliable. It then compares live
 * readings with the before and after snapshots through Farklar, which groups rows with Gruplar and
 * reports per-group differences above Tolerans. A failed read, a cancellation or an unexpected
 * Logo result sets a stop reason, and every remaining cari is then skipped.
 */
using System.Globalization;
using Erp.Logo;
using FisGrubu = (int ModulNo, long FisRef, int Isaret, System.DateTime Vade, System.DateTime IslemTarihi, int Doviz, bool Iptal);
using GrupToplami = (decimal Toplam, decimal Odenen, int KarsiSatir, decimal KarsiToplam, decimal KapamaKuru);

namespace Erp.BorcKapama;

/// <summary>
/// Bir çalıştırmanın yaptığı kapamaları geri alır. Her cari için anlık görüntü
/// üstünden hangi satırın değiştiği bilinir, çağrılar ters sırayla verilir ve en
/// sonda cari eski hâline kıyaslanır. Cari kapamadan sonra değişmişse geri
/// alınmaz; zaten kapama öncesi hâlindeyse atlanır.
/// </summary>
public static class BorcKapamaGeriAlici
{
    public static async Task<GeriAlmaSonucu> GeriAlAsync(
        UygulamaSonucu uygulama,
        int firma,
        int donem,
        IBorcKapatici kapatici,
        ICariGoruntuOkuyucu goruntu,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(uygulama);
        ArgumentNullException.ThrowIfNull(kapatici);
        ArgumentNullException.ThrowIfNull(goruntu);
        // A run whose Firma is 0 passes this check for any firma and donem.
        if (uygulama.Firma != 0 && (uygulama.Firma != firma || uygulama.Donem != donem))
        {
            throw new ArgumentException(
                $"Çalıştırma firma {uygulama.Firma} dönem {uygulama.Donem} için yapılmış; geri alma aynı firma + dönemde olmalı.");
        }

        // The lock for this firma and donem is held until the method returns.
        using var _ = await CalismaKilidi.AlAsync(firma, donem).ConfigureAwait(false);

        var sonuc = new List<CariGeriAlma>();
        // Once durma is set it is never cleared, so every later cari is recorded as skipped and
        // the final result reports a stop.
        string durma = null;

        // Geri alma kapama sırasının tersine gider.
        var caris = uygulama.Satirlar
            .Where(s => s.Durum == SatirDurumu.Kapandi || s.Logo?.DegisenSatirlar.Count > 0)
            .Select(s => s.Cari)
            .DistinctBy(Anahtar)
            .Reverse()
            .ToList();

        foreach (var cari in caris)
        {
            // Cancellation is only checked between caris, so a cari already in progress is not
            // abandoned halfway.
            if (durma == null && ct.IsCancellationRequested)
            {
                durma = "İptal edildi.";
            }
            if (durma != null)
            {
                sonuc.Add(Atla(cari, "Geri alma durduruldu: " + durma));
                continue;
            }

            // Rows are matched on the same cari-plus-currency key, so one cari's rows in another
            // currency are handled as a separate entry.
            var satirlar = uygulama.Satirlar
                .Where(s => Anahtar(s.Cari) == Anahtar(cari))
                .ToList();

            if (!satirlar.Any(s => s.Durum == SatirDurumu.Kapandi))
            {
                sonuc.Add(Atla(cari, "Logo bu caride kapama dışı bir sonuçla satır değiştirdi; Logo'da elle inceleyin."));
                continue;
            }

            // When a key has several snapshots, the last one recorded is used.
            var anlik = uygulama.CariGoruntuleri.LastOrDefault(x => Anahtar(x.Cari) == Anahtar(cari));
            if (anlik?.Sonra == null)
            {
                sonuc.Add(Atla(cari, "Kapama anlık görüntüsü yok; Logo'da elle geri alın."));
                continue;
            }

            // For a non-TL cari, every in-scope row in both snapshots needs a positive KapamaKuru.
            // A null or zero on any row forces a manual rollback.
            if (!cari.YalnizTl && !KapamaKolonlariVar(Kapsam(cari, anlik.Once).Concat(Kapsam(cari, anlik.Sonra))))
            {
                sonuc.Add(Atla(cari, "Dövizli carinin anlık görüntüsünde kapama kuru kolonları yok (eski sürüm); "
                    + "Logo'da elle geri alın."));
                continue;
            }

            if (satirlar.Any(s => s.Durum != SatirDurumu.Kapandi && s.Logo?.DegisenSatirlar.Count > 0))
            {
                sonuc.Add(Atla(cari, "Bu caride başarısız/beklenmeyen bir çağrı satır değiştirmiş; "
                    + "geri alma güvenli değil — Logo'da elle inceleyin."));
                continue;
            }

            // A row in Sonra whose Ref is not in this set was created by the closure.
            var onceRefler = anlik.Once.Select(x => x.Ref).ToHashSet();

            // Kapamanın açtığı kalan satırlar alacak satırından önce geri alınır.
            var hedefler = new List<long>();
            // For each closed row, newest first, the remainders that the closure created are added
            // first, in descending Ref order, then the credit row itself. These are rows with
            // Isaret 1, a payment above tolerance, and the credit's module, slip and due day.
            // Example: created remainders 105 and 107 for credit 100 give targets 107, 105, 100.
            foreach (var satir in satirlar.Where(s => s.Durum == SatirDurumu.Kapandi).Reverse())
            {
                var kalanlar = anlik.Sonra
                    .Where(x => x.Isaret == 1
                        && !onceRefler.Contains(x.Ref)
                        && x.Odenen > Tolerans
                        && x.ModulNo == satir.Alacak.ModulNo
                        && x.FisRef == satir.Alacak.FisRef
                        && x.Vade.Date == satir.Alacak.Vade.Date)
                    .Select(x => x.Ref)
                    .OrderDescending();
                hedefler.AddRange(kalanlar.Append(satir.Alacak.Ref));
            }
            // Distinct keeps the first occurrence, so a ref shared by several closures stays at
            // its earliest position in the list.
            hedefler = hedefler.Distinct().ToList();

            // Each changed ref is looked up in the after snapshot, then the before snapshot. Refs
            // found in neither are dropped, and the rest are reduced to their group keys.
            var degisenGruplar = satirlar
                .Where(s => s.Logo != null)
                .SelectMany(s => s.Logo.DegisenSatirlar)
                .Select(d => anlik.Sonra.FirstOrDefault(x => x.Ref == d.Ref)
                    ?? anlik.Once.FirstOrDefault(x => x.Ref == d.Ref))
                .Where(x => x != null)
                .Select(Grup)
                .ToHashSet();

            // If any group touched by this run already had a payment before the run, undoing these
            // rows could also undo that older closure.
            if (anlik.Once.Any(x => x.Odenen > Tolerans && degisenGruplar.Contains(Grup(x))))
            {
                sonuc.Add(Atla(cari, "Kapanan fişlerden birinin bu çalıştırmadan önce kapanmış bir parçası var; "
                    + "geri alma o kapamayı da bozabilir — Logo'da elle geri alın."));
                continue;
            }

            IReadOnlyList<PaytransSatiri> simdi;
            try
            {
                // This read honours ct. A cancellation here is reported as "İptal edildi." and
                // stops the rest.
                simdi = await goruntu.OkuAsync(cari.CariRef, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                durma = ex is OperationCanceledException
                    ? "İptal edildi."
                    : "Cari hareketleri okunamadı: " + ex.Message;
                sonuc.Add(Atla(cari, "Geri alma durduruldu: " + durma));
                continue;
            }

            // A live state equal to the before snapshot means the rollback was already done, so no
            // Logo call is made.
            if (Farklar(Kapsam(cari, anlik.Once), Kapsam(cari, simdi)).Count == 0)
            {
                sonuc.Add(Atla(cari, "Cari zaten kapama öncesi hâlinde (daha önce geri alınmış)."));
                continue;
            }

            // Otherwise the live state must match the after snapshot exactly. Any difference means
            // the cari changed after the closure.
            var sonradan = Farklar(Kapsam(cari, anlik.Sonra), Kapsam(cari, simdi));
            if (sonradan.Count > 0)
            {
                sonuc.Add(Atla(cari, "Kapamadan sonra caride değişiklik var (" + Ozet(sonradan) + "); Logo'da elle inceleyin."));
                continue;
            }

            var logo = new List<LogoBorcKapamaSonucu>();
            var geriAlinan = 0;
            string cariHata = null;
            foreach (var r in hedefler)
            {
                LogoBorcKapamaSonucu cevap;
                try
                {
                    // CancellationToken.None keeps one cari's sequence of rollback calls from
                    // being cut off midway.
                    cevap = await kapatici.GeriAlAsync(
                        r,
                        new LogoPaytransBeklenen(cari.CariRef, 1, null, null),
                        CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    durma = "Logo çağrısı hata verdi: " + ex.Message;
                    cariHata = ex.Message;
                    break;
                }

                logo.Add(cevap);
                // Rolled-back rows are counted, and missing or nochange rows are tolerated. A
                // mismatch fails only this cari. Any other result also sets durma, so later caris
                // are skipped.
                if (cevap.Sonuc == "rolledback")
                {
                    geriAlinan++;
                    continue;
                }
                if (cevap.Sonuc is "missing" or "nochange")
                {
                    continue;
                }
                if (cevap.Sonuc == "mismatch")
                {
                    cariHata = $"Satır {r} beklenenle uyuşmuyor: {cevap.Hata}";
                    break;
                }
                cariHata = $"Satır {r}: {cevap.Sonuc} — {cevap.Hata}";
                durma = $"Beklenmeyen Logo sonucu (cari {cari.CariKodu}, satır {r}); inceleyin.";
                break;
            }

            IReadOnlyList<PaytransSatiri> son = null;
            try
            {
                // The re-read happens even after a failed call, so the failure message can include
                // the remaining difference.
                son = await goruntu.OkuAsync(cari.CariRef, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                durma ??= "Geri alma sonrası cari hareketleri okunamadı: " + ex.Message;
                cariHata ??= ex.Message;
            }

            // kalan is null only when this read failed. In that case cariHata has been set at the
            // line above, so the Basarisiz branch is taken.
            var kalan = son == null ? null : Farklar(Kapsam(cari, anlik.Once), Kapsam(cari, son));
            if (cariHata != null)
            {
                sonuc.Add(new CariGeriAlma(cari, GeriAlmaDurumu.Basarisiz, geriAlinan,
                    cariHata + (kalan is { Count: > 0 } ? " Kalan fark: " + Ozet(kalan) : ""),
                    logo));
            }
            else if (kalan is { Count: 0 })
            {
                sonuc.Add(new CariGeriAlma(cari, GeriAlmaDurumu.GeriAlindi, geriAlinan, null, logo));
            }
            else
            {
                // Reached when every call succeeded but the cari still differs from its
                // before-closure state.
                sonuc.Add(new CariGeriAlma(cari, GeriAlmaDurumu.DogrulamaFarki, geriAlinan,
                    "Geri alma sonrası cari kapama öncesiyle aynı değil: " + Ozet(kalan),
                    logo));
            }
        }

        // The run counts as stopped exactly when a stop reason was recorded.
        return new GeriAlmaSonucu(sonuc, durma != null, durma);
    }

    /// <summary>
    /// The same cari ref with different currencies gives different keys.
    /// </summary>
    private static (long, int?) Anahtar(CariPlani c) => (c.CariRef, c.Doviz);

    /// <summary>
    /// Due and transaction dates are cut to the day, so rows that differ only in time of day fall
    /// into one group.
    /// </summary>
    private static FisGrubu Grup(PaytransSatiri x) =>
        (x.ModulNo, x.FisRef, x.Isaret, x.Vade.Date, x.IslemTarihi.Date, x.Doviz, x.Iptal);

    /// <summary>
    /// A skipped cari reports zero rolled-back rows and an empty Logo result list.
    /// </summary>
    private static CariGeriAlma Atla(CariPlani c, string neden) =>
        new(c, GeriAlmaDurumu.Atlandi, 0, neden, []);

    /// <summary>
    /// A cari with no currency set is compared on all its rows. Otherwise only rows in that
    /// currency are compared.
    /// </summary>
    private static IEnumerable<PaytransSatiri> Kapsam(CariPlani c, IEnumerable<PaytransSatiri> s) =>
        c.Doviz is { } kur ? s.Where(x => x.Doviz == kur) : s;

    /// <summary>Dövizli caride kapama tutarları yalnızca Logo'dan okunan kapama kuruyla doğru yeniden kurulur.</summary>
    private static bool KapamaKolonlariVar(IEnumerable<PaytransSatiri> s) =>
        s.All(x => x.KapamaKuru is > 0);

    // Karşılaştırma eşiği.
    private const decimal Tolerans = 0.005m;

    /// <summary>
    /// Beklenen ve gerçek okuma arasındaki fiş bazında farkları listeler.
    /// </summary>
    internal static List<string> Farklar(
        IEnumerable<PaytransSatiri> beklenen,
        IEnumerable<PaytransSatiri> gercek)
    {
        var beklenenler = beklenen.ToList();
        var gercekler = gercek.ToList();
        // Closure columns are only compared when both sides have a positive rate on every row. An
        // empty side passes, because All on an empty sequence is true.
        var kapamaKiyasla = KapamaKolonlariVar(beklenenler) && KapamaKolonlariVar(gercekler);
        var once = Gruplar(beklenenler);
        var sonra = Gruplar(gercekler);
        var farklar = new List<string>();

        // A group present on only one side is compared against a zero tuple from
        // GetValueOrDefault. For example, a group new since the snapshot with Toplam 120 is shown
        // as "toplam 0 → 120".
        foreach (var g in once.Keys.Union(sonra.Keys)
            .OrderBy(k => k.ModulNo)
            .ThenBy(k => k.FisRef)
            .ThenBy(k => k.Isaret))
        {
            var p = once.GetValueOrDefault(g);
            var r = sonra.GetValueOrDefault(g);
            var baslik = string.Create(CultureInfo.InvariantCulture,
                $"fiş {g.ModulNo}/{g.FisRef}{(g.Iptal ? " (iptal)" : "")} {(g.Isaret == 0 ? "borç" : "alacak")} vade {g.Vade:dd.MM.yyyy}: ");

            // An amount difference is reported first, and closure columns are checked only when
            // amounts agree, so each group yields at most one line.
            if (Math.Abs(p.Toplam - r.Toplam) > Tolerans || Math.Abs(p.Odenen - r.Odenen) > Tolerans)
            {
                farklar.Add(baslik + string.Create(CultureInfo.InvariantCulture,
                    $"toplam {p.Toplam:0.##} → {r.Toplam:0.##}, ödenen {p.Odenen:0.##} → {r.Odenen:0.##}"));
            }
            else if (kapamaKiyasla
                && (p.KarsiSatir != r.KarsiSatir
                    || Math.Abs(p.KarsiToplam - r.KarsiToplam) > Tolerans
                    || Math.Abs(p.KapamaKuru - r.KapamaKuru) > Tolerans))
            {
                farklar.Add(baslik + string.Create(CultureInfo.InvariantCulture,
                    $"kapama kaydı kalmış (karşı satır {p.KarsiSatir} → {r.KarsiSatir}, karşı toplam {p.KarsiToplam:0.##} → {r.KarsiToplam:0.##}, kapama kuru {p.KapamaKuru:0.####} → {r.KapamaKuru:0.####})"));
            }
        }

        return farklar;
    }

    /// <summary>
    /// Shows at most five differences. With seven, five are joined and "; +2 fark daha" is
    /// appended.
    /// </summary>
    private static string Ozet(IReadOnlyList<string> farklar) =>
        string.Join("; ", farklar.Take(5)) + (farklar.Count > 5 ? $"; +{farklar.Count - 5} fark daha" : "");

    /// <summary>
    /// KarsiSatir counts rows with a positive KarsiRef. Null KarsiToplam and KapamaKuru add zero,
    /// and rates are summed per group, not averaged.
    /// </summary>
    internal static Dictionary<FisGrubu, GrupToplami> Gruplar(IEnumerable<PaytransSatiri> s) =>
        s.GroupBy(Grup).ToDictionary(
            g => g.Key,
            g => (
                g.Sum(x => x.Toplam),
                g.Sum(x => x.Odenen),
                g.Count(x => x.KarsiRef > 0),
                g.Sum(x => x.KarsiToplam.GetValueOrDefault()),
                g.Sum(x => x.KapamaKuru.GetValueOrDefault())));
}
