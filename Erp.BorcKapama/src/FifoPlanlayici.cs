/*
 * Builds a FIFO settlement plan from open PAYTRANS rows. Rows are grouped by account, or by
 * account and currency when currencies are kept apart. Within each group, credits (Isaret 1) are
 * applied in order to debits (Isaret 0), oldest due date first. A dictionary keyed by debit Ref
 * tracks how much of each debit is still open. Groups that have only debits or only credits are
 * recorded as skipped, with a reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Erp.BorcKapama;

/// <summary>
/// PAYTRANS satırlarını alıp FIFO kapama planı üretir. Saf fonksiyon; hiçbir zaman SQL yazmaz.
/// </summary>
public static class FifoPlanlayici
{
    /// <summary>
    /// Amounts at or below this count as zero, so leftovers under 0.0005 are neither planned nor
    /// matched.
    /// </summary>
    private const decimal Tolerans = 0.0005m;

    /// <param name="satirlar">Aktif PAYTRANS satırları (silinmemiş + iptal edilmemiş olanlar).</param>
    /// <param name="dovizAyrimi">
    /// true → kapamalar döviz türlerinin KENDİ İÇLERİNDE kalır (USD borcu yalnız USD alacaktan düşer).
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="satirlar"/> null.</exception>
    public static KapamaPlani Planla(IEnumerable<PaytransSatiri> satirlar, bool dovizAyrimi)
    {
        ArgumentNullException.ThrowIfNull(satirlar);

        var aktif = satirlar.Where(s => s.Acik > Tolerans).ToList();
        var cariler = new List<CariPlani>();
        var atlananlar = new List<AtlananCari>();

        // When currencies are pooled, the key's currency part is null, so every currency of one
        // account forms a single group; ordering by account code (ordinal), then currency, makes
        // the output order deterministic.
        foreach (var grup in aktif
                     .GroupBy(s => dovizAyrimi ? (s.CariRef, (int?)s.Doviz) : (s.CariRef, (int?)null))
                     .OrderBy(g => g.First().CariKodu, StringComparer.Ordinal)
                     .ThenBy(g => g.Key.Item2))
        {
            var ilk = grup.First();

            // Sorting by due date, then Ref, makes the oldest items settle first and breaks ties
            // on equal dates the same way every time.
            var borclar = grup.Where(s => s.Isaret == 0).OrderBy(s => s.Vade).ThenBy(s => s.Ref).ToList();
            var alacaklar = grup.Where(s => s.Isaret == 1).OrderBy(s => s.Vade).ThenBy(s => s.Ref).ToList();

            if (borclar.Count == 0 || alacaklar.Count == 0)
            {
                atlananlar.Add(new AtlananCari(
                    grup.Key.Item1,
                    ilk.CariKodu,
                    grup.Key.Item2,
                    borclar.Count == 0 ? "Açık borç yok (yalnız alacak)." : "Açık alacak yok (yalnız borç)."));
                continue;
            }

            // ToDictionary throws if two debit rows in one group share a Ref.
            var kalan = borclar.ToDictionary(b => b.Ref, b => b.Acik);
            var eslesmeler = new List<Eslesme>();
            var dokunulan = new List<long>();
            decimal alacakKalan = 0;

            foreach (var alacak in alacaklar)
            {
                decimal alacakAcik = alacak.Acik;
                bool dokundu = false;

                foreach (var borc in borclar)
                {
                    if (alacakAcik <= Tolerans)
                        break;
                    if (kalan[borc.Ref] <= Tolerans)
                        continue;

                    // Example: a credit of 100 against debits of 60 and 70 yields matches of 60
                    // and 40, leaving 30 on the second debit.
                    var tutar = Math.Min(alacakAcik, kalan[borc.Ref]);
                    eslesmeler.Add(new Eslesme(alacak.Ref, borc.Ref, tutar));
                    kalan[borc.Ref] -= tutar;
                    alacakAcik -= tutar;
                    dokundu = true;
                }

                if (dokundu)
                    dokunulan.Add(alacak.Ref);
                // Only the part of the credit that is still open after matching is added to the
                // group's unmatched-credit total.
                alacakKalan += alacakAcik;
            }

            cariler.Add(new CariPlani(
                grup.Key.Item1,
                ilk.CariKodu,
                ilk.CariUnvan,
                grup.Key.Item2,
                borclar,
                alacaklar,
                eslesmeler,
                dokunulan,
                KapanacakToplam: eslesmeler.Sum(e => e.Tutar),
                KalanBorc: kalan.Values.Sum(),
                KalanAlacak: alacakKalan));
        }

        return new KapamaPlani(cariler, atlananlar, dovizAyrimi);
    }
}
