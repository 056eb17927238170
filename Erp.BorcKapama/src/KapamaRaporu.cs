/*
 * Builds the closing report in one of two ways. OnizlemeOlustur turns a plan into a preview that
 * has no problems and no stop reason. SonucOlustur rebuilds the closed amount of each line from
 * the paid-before and paid-after values recorded in an applied result. Both methods share Satir to
 * fill in line details and the remaining open amount.
 */
using Erp.Logo;

namespace Erp.BorcKapama;

/// <summary>Kapama raporu.</summary>
public sealed record KapamaRaporu(
    bool                           Onizleme,
    IReadOnlyList<CariOzeti>       CariOzetleri,
    IReadOnlyList<IslemSatiri>     Islemler,
    IReadOnlyList<SorunSatiri>     Sorunlar,
    string?                        DurmaNedeni)
{
    /// <summary>
    /// Sums each summary's closed total: the plan's KapanacakToplam in a preview, or the net change
    /// of the Isaret 1 lines in a result.
    /// </summary>
    public decimal ToplamKapatilan
        => CariOzetleri.Sum(c => c.KapatilanToplam);

    // —— Çizgi 1: Önizleme ——

    /// <summary>Plandan rapor — hiç yazma yapılmadı.</summary>
    public static KapamaRaporu OnizlemeOlustur(KapamaPlani plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var ozetler  = new List<CariOzeti>();
        var islemler = new List<IslemSatiri>();

        // Customers with nothing to close get neither a summary nor any lines.
        foreach (var c in plan.Cariler.Where(c => c.KapanacakToplam > 0m))
        {
            var kapanan = new Dictionary<long, decimal>();
            foreach (var e in c.Eslesmeler)
            {
                // Each match closes its amount on both sides, so refs accumulate from both ends:
                // matches A1–B1 for 50 and A1–B2 for 30 give A1 80, B1 50 and B2 30.
                kapanan[e.AlacakRef] = kapanan.GetValueOrDefault(e.AlacakRef) + e.Tutar;
                kapanan[e.BorcRef]   = kapanan.GetValueOrDefault(e.BorcRef)   + e.Tutar;
            }
            var tumSatirlar = c.Borclar.Concat(c.Alacaklar).Where(s => kapanan.ContainsKey(s.Ref)).ToList();
            islemler.AddRange(tumSatirlar.Select(s => Satir(c, s, kapanan[s.Ref])));
            ozetler.Add(new CariOzeti(c.CariKodu, c.CariUnvan, c.Doviz, tumSatirlar.Count,
                c.KapanacakToplam, c.KalanBorc, c.KalanAlacak));
        }

        return new KapamaRaporu(true, ozetler, islemler, Array.Empty<SorunSatiri>(), null);
    }

    // —— Çizgi 2: Sonuçtan ——

    public static KapamaRaporu SonucOlustur(UygulamaSonucu sonuc)
    {
        ArgumentNullException.ThrowIfNull(sonuc);

        var ozetler  = new List<CariOzeti>();
        var islemler = new List<IslemSatiri>();

        foreach (var grup in sonuc.Satirlar.GroupBy(s => (s.Cari.CariRef, s.Cari.Doviz)))
        {
            var cari = grup.First().Cari;
            var onceki = cari.Borclar.Concat(cari.Alacaklar)
                             .ToDictionary(s => s.Ref);

            // The last snapshot for this customer and currency supplies the after-state lines by
            // ref, or an empty map when there is no snapshot.
            var kullanici = sonuc.CariGoruntuleri.LastOrDefault(g =>
                g.Cari.CariRef == grup.Key.CariRef && g.Cari.Doviz == grup.Key.Doviz)
                ?.Sonra?.ToDictionary(s => s.Ref) ?? new Dictionary<long, PaytransSatiri>();
            var ayar = new Dictionary<long, (int Isaret, decimal Delta, bool Kullanici)>();

            foreach (var ct in grup.Where(s => s.Durum == SatirDurumu.Kapandi && s.Logo is not null)
                                    .SelectMany(s => s.Logo!.DegisenSatirlar))
            {
                // A missing paid value counts as zero, so before null and after 25 gives a delta
                // of 25.
                var delta = (ct.OdenenSonra ?? 0m) - (ct.OdenenOnce ?? 0m);
                var key = ct.Ref;

                // A ref missing from the prior lines is credited to a prior line only when exactly
                // one line shares its module, voucher, sign, due date and transaction date;
                // otherwise it stays under its own ref.
                if (!onceki.ContainsKey(ct.Ref)
                    && kullanici.TryGetValue(ct.Ref, out var parca))
                {
                    var adaylar = onceki.Values.Where(b =>
                        b.ModulNo == parca.ModulNo
                        && b.FisRef == parca.FisRef
                        && b.Isaret == parca.Isaret
                        && b.Vade.Date == parca.Vade.Date
                        && b.IslemTarihi.Date == parca.IslemTarihi.Date).ToList();
                    if (adaylar is [var hedef])
                        key = hedef.Ref;
                }

                var eski = ayar.GetValueOrDefault(key);
                // Deltas add up per key, and the flag stays set once a line kept its own ref and
                // had no paid-before value.
                ayar[key] = (ct.Isaret, eski.Delta + delta,
                    eski.Kullanici || key == ct.Ref && ct.OdenenOnce is null);
            }

            // Net-zero lines are dropped, and a group with no lines left adds nothing.
            var kapananlar = ayar.Where(k => k.Value.Delta != 0m).ToList();
            if (kapananlar.Count == 0)
                continue;

            foreach (var (key, kapatilan) in kapananlar.OrderBy(k => k.Key))
            {
                // A key with no prior line gets a row carrying only the ref, direction, currency
                // and delta, with the two flags set opposite to each other.
                islemler.Add(onceki.TryGetValue(key, out var s)
                    ? Satir(cari, s, kapatilan.Delta)
                    : new IslemSatiri(cari.CariKodu, cari.CariUnvan, key, Yon(kapatilan.Isaret),
                        null, null, null, null, null, cari.Doviz, null,
                        kapatilan.Delta, null, !kapatilan.Kullanici, kapatilan.Kullanici));
            }

            // Remaining debt is open debts minus the Isaret 0 total, and remaining receivable is
            // the reverse: open debts of 100 with 40 closed on Isaret 0 lines leave 60.
            var kapatilanBorc = kapananlar.Where(k => k.Value.Isaret == 1).Sum(k => k.Value.Delta);
            var kapatilanAlacak = kapananlar.Where(k => k.Value.Isaret == 0).Sum(k => k.Value.Delta);
            ozetler.Add(new CariOzeti(cari.CariKodu, cari.CariUnvan, cari.Doviz, kapananlar.Count,
                kapatilanBorc, cari.Borclar.Sum(b => b.Acik) - kapatilanAlacak,
                cari.Alacaklar.Sum(a => a.Acik) - kapatilanBorc));
        }

        // Every row that did not close becomes a problem keyed by its receivable ref, including
        // rows in groups skipped above.
        var sorunlar = sonuc.Satirlar.Where(s => s.Durum != SatirDurumu.Kapandi)
                            .Select(s => new SorunSatiri(s.Cari.CariKodu, s.Cari.CariUnvan,
                                                         s.Alacak.Ref, s.Durum, s.Aciklama))
                            .ToList();

        return new KapamaRaporu(false, ozetler, islemler, sorunlar, sonuc.DurmaNedeni);
    }

    /// <summary>
    /// The remaining open amount is Acik minus the closed amount, for example 100 − 30 = 70.
    /// </summary>
    private static IslemSatiri Satir(CariPlani c, PaytransSatiri s, decimal kapanan)
        => new(c.CariKodu, c.CariUnvan, s.Ref, Yon(s.Isaret), s.Vade, s.IslemTarihi,
               s.ModulNo, s.IslemTuru, s.FisRef, s.Doviz, s.Toplam, kapanan, s.Acik - kapanan,
               false, false);

    private static string Yon(int isaret) => isaret == 0 ? "Borç" : "Alacak";
}
