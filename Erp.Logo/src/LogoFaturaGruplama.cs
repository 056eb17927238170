/*
 * Filters irsaliye records into a skipped list with reasons or a selected list, groups the
 * selected ones into invoice groups by the chosen rule, and sorts within and across groups. If
 * cokluIzinli is false, Grupla then splits multi-record groups into single-record ones and adds a
 * note. The other helpers give the TRCODE set for each type, the seven-day VUK warning, and the
 * month key used both in grouping and in AySonuTarihi.
 */
using System.Globalization;

namespace Erp.Logo;

/// <summary>Gruplamanın tam çıktısı: üretilecek faturalar + elenenler + gerekçeler.</summary>
public sealed record LogoFaturaGruplama(
    IReadOnlyList<LogoFaturaGrubu> Gruplar,
    IReadOnlyList<(LogoIrsaliyeDurumu Irsaliye, string Neden)> Atlananlar,
    IReadOnlyList<string> Notlar);

/// <summary>Fatura türü ilkelikleri — birebir LOGO'nun sabit tabloları.</summary>
public static class LogoFaturaKurallari
{
    /// <summary>Satış faturasının geçerli TRCODE değerleri.</summary>
    public static readonly IReadOnlySet<int> SatisTrCodes = new HashSet<int> { 7, 8 };

    /// <summary>Alım faturasının geçerli TRCODE değerleri.</summary>
    public static readonly IReadOnlySet<int> AlisTrCodes = new HashSet<int> { 1 };

    /// <summary>
    /// Any type other than Satis falls to AlisTrCodes, not only the purchase type.
    /// </summary>
    public static IReadOnlySet<int> TrCodes(LogoIrsaliyeTuru t) =>
        t == LogoIrsaliyeTuru.Satis ? SatisTrCodes : AlisTrCodes;

    public static string TurAdi(LogoIrsaliyeTuru t) =>
        t == LogoIrsaliyeTuru.Satis ? "sales" : "purchase";

    /// <summary>VUK 231/5: fatura irsaliye tarihinden en geç 7 gün içinde düzenlenmeli.
    /// Süre aşılmadıysa null döner.</summary>
    public static string? VukUyarisi(DateOnly irsaliyeTarihi, DateOnly faturaTarihi)
    {
        // DayNumber difference counts calendar days: a gap of 8 exceeds 7 and yields the warning.
        // A negative gap, with the invoice before the irsaliye, returns null.
        var fark = faturaTarihi.DayNumber - irsaliyeTarihi.DayNumber;
        return fark <= 7 ? null
            : $"VUK 231/5: irsaliye {irsaliyeTarihi:dd.MM.yyyy} → fatura {faturaTarihi:dd.MM.yyyy} ({fark} gün; en fazla 7).";
    }

    /// <summary>Listeden taslak faturalar kurar: önce elenecekleri ayıklar (mükerrer / zaten
    /// faturalı / sorun), kalanı kurala göre gruplar, gruba giren faturaları oluşturur.</summary>
    /// <param name = "cokluIzinli">Pilotla doğrulanmadan true geçilmez;
    /// kapalıyken çok irsaliyeli giriş irsaliye başına faturaya çözülür.</param>
    public static LogoFaturaGruplama Grupla(
        IEnumerable<LogoIrsaliyeDurumu> irsaliyeler, LogoFaturaGruplamaKurali kural,
        bool cokluIzinli, IReadOnlySet<int>? dolu = null)
    {
        // Checks run in this order, so each record is reported under its first matching reason
        // only. For a repeated Ref, only the later copies are marked as duplicates; the first copy
        // still goes through the remaining checks.
        var gorulen = new HashSet<int>();
        var atlananlar = new List<(LogoIrsaliyeDurumu, string)>();
        var secilen = new List<LogoIrsaliyeDurumu>();
        foreach (var i in irsaliyeler)
            if (!gorulen.Add(i.Ref))
                atlananlar.Add((i, "Mükerrer: aynı irsaliye listede birden çok kez."));
            else if (dolu is not null && dolu.Contains(i.Ref))
                atlananlar.Add((i, "Mükerrer: irsaliye başka bir faturalama işinde (bekliyor ya da yazıldı)."));
            else if (i.Faturali || i.FaturaRef > 0)
                atlananlar.Add((i, "Zaten faturalanmış."));
            else if (i.Sorun is not null)
                atlananlar.Add((i, i.Sorun));
            else
                secilen.Add(i);

        // IrsaliyeBasina gives one group per Ref and CariBasina one per CariRef plus TrCode. Any
        // other rule also adds the yyyy-MM month, and undated records share the "?" month.
        var gruplar = secilen
            .GroupBy(i => kural switch
            {
                LogoFaturaGruplamaKurali.IrsaliyeBasina => $"I{i.Ref.ToString(CultureInfo.InvariantCulture)}",
                LogoFaturaGruplamaKurali.CariBasina => $"C{i.CariRef}-T{i.TrCode}",
                _ => $"C{i.CariRef}-T{i.TrCode}-{Ay(i.Tarih)}",
            })
            .Select(g =>
            {
                var anahtar = g.Key;
                // Header fields come from the group's first record; CariKod and CariUnvan are not
                // part of the key, so they are simply taken from that record.
                var cariRef = g.First().CariRef;
                var cariKod = g.First().CariKod;
                var cariUnvan = g.First().CariUnvan;
                var trCode = g.First().TrCode;
                var ay = kural == LogoFaturaGruplamaKurali.AySonu ? Ay(g.First().Tarih) : null;
                var irsaliyeler = new List<LogoIrsaliyeDurumu>();
                irsaliyeler.AddRange(g.OrderBy(i => i.Tarih).ThenBy(i => i.Numara, StringComparer.Ordinal));
                return new LogoFaturaGrubu(anahtar, cariRef, cariKod, cariUnvan, trCode, ay, irsaliyeler);
            })
            .OrderBy(g => g.CariKod, StringComparer.Ordinal)
            .ThenBy(g => g.Ay, StringComparer.Ordinal)
            .ThenBy(g => g.EnGecTarih)
            .ToList();

        var notlar = new List<string>();
        if (!cokluIzinli)
        {
            var ayrilan = gruplar.Count(g => g.Irsaliyeler.Count > 1);
            if (ayrilan > 0)
            {
                // Each record of a multi-record group becomes its own copy of the group, with the
                // key extended by /I and the Ref: C5-T8 holding Refs 10 and 12 becomes C5-T8/I10
                // and C5-T8/I12.
                gruplar = gruplar.SelectMany(g => g.Irsaliyeler.Count == 1
                    ? new[] { g }
                    : g.Irsaliyeler.Select(i => g with
                    {
                        Anahtar = $"{g.Anahtar}/I{i.Ref.ToString(CultureInfo.InvariantCulture)}",
                        Irsaliyeler = new[] { i },
                    })).ToList();
                // The count is of groups split, not of invoices produced.
                notlar.Add($"Birden çok irsaliyeyi tek faturada birleştirme pilotla doğrulanana dek kapalı: "
                         + $"{ayrilan} grup irsaliye başına faturaya bölündü.");
            }
        }

        return new LogoFaturaGruplama(gruplar, atlananlar, notlar);
    }

    /// <summary>
    /// A null date gives "?", which Grupla treats as its own month.
    /// </summary>
    public static string Ay(DateOnly? t) => t is { } d ? d.ToString("yyyy-MM", CultureInfo.InvariantCulture) : "?";

    /// <summary>AySonu önizleme: ayın son günü, ama bugünden ileri olamaz.</summary>
    public static DateOnly AySonuTarihi(string ay, DateOnly bugun)
    {
        // A month string that does not parse falls back to bugun.
        if (!DateOnly.TryParseExact(ay + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var ilk))
            return bugun;
        // Adding one month to the first day and stepping back one day lands on the month's last
        // day for any month length. The result is capped at bugun while the month is still
        // running.
        var sonuNominal = ilk.AddMonths(1).AddDays(-1);
        return sonuNominal > bugun ? bugun : sonuNominal;
    }
}
