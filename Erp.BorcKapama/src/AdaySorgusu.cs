/*
 * Builds a parameterized SQL query that lists open payment lines as debt-closing candidates for
 * one firm, one period and one KapamaSuzgeci filter. Olustur splits the conditions into
 * payment-line rules and account-card rules. All values go into one shared dictionary through
 * Liste and LikeKalibi. The line rules are reused under another alias, so a card qualifies only
 * with open lines on both sides.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace Erp.BorcKapama;

/// <summary>
/// <see cref="KapamaSuzgeci"/>'ni borç kapama aday sorgusuna (SQL metni ve bağlanan parametreler) çevirir.
/// </summary>
public static class AdaySorgusu
{
    /// <summary>İptal edilmemiş, peşin ödenmemiş ve kapanmamış tutarı kalan ödeme satırları.</summary>
    public const string TemelKosul =
        "P.CANCELLED = 0 AND P.PAIDINCASH = 0 AND P.TOTAL - P.PAID > 0.005";

    /// <summary>PAYTRANS'ta fatura kaynaklı satırların modül numarası (MODULENR).</summary>
    public const int FaturaModulu = 4;

    public static Sonuc Olustur(int firma, int donem, KapamaSuzgeci s)
    {
        // The ranges keep the zero-padded table names at a fixed width; a null filter also throws
        // before any SQL is built.
        ArgumentOutOfRangeException.ThrowIfLessThan(firma, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(firma, 999);
        ArgumentOutOfRangeException.ThrowIfLessThan(donem, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(donem, 99);
        ArgumentNullException.ThrowIfNull(s);

        // Değerler yalnızca bağlanan parametre olarak verilir.
        var p = new Dictionary<string, object>(StringComparer.Ordinal);
        // Table names are formatted in because identifiers cannot be bound; firm 7, period 3 gives
        // LG_007_03_PAYTRANS.
        var pay = $"LG_{firma:D3}_{donem:D2}_PAYTRANS";
        var cari = $"LG_{firma:D3}_CLCARD";
        var fatura = $"LG_{firma:D3}_{donem:D2}_INVOICE";

        var ana = new List<string> { TemelKosul,
            // İptal edilmiş faturaya bağlı ödeme satırları listeye alınmaz.
            $"NOT (P.MODULENR = {FaturaModulu} AND EXISTS (SELECT 1 FROM {fatura} I WHERE I.LOGICALREF = P.FICHEREF AND I.CANCELLED = 1))" };
        if (s.HaricOdemeTurleri.Count > 0)
        {
            // Hariç tutulacak ödeme türü seçilmediyse filtre uygulanmaz.
            ana.Add("P.PAYMENTTYPE NOT IN (" + Liste(p, "odt", s.HaricOdemeTurleri.Cast<object>()) + ")");
        }

        // Tarih aralığı işlem tarihine (P.PROCDATE) göredir; bitiş günü dahildir.
        if (s.TarihBaslangic is { } tb) { p["@tarihBas"] = tb.ToDateTime(TimeOnly.MinValue); ana.Add("P.PROCDATE >= @tarihBas"); }
        // Adding a day and comparing with < keeps the whole end day, since a line at 23:59 on that
        // day is before the next midnight.
        if (s.TarihBitis is { } tbi) { p["@tarihBit"] = tbi.AddDays(1).ToDateTime(TimeOnly.MinValue); ana.Add("P.PROCDATE < @tarihBit"); }

        var cariKosullari = new List<string>();
        // Each part of the code filter that is set adds its own condition, so exact code, bounds
        // and wildcard all apply together.
        if (s.CariKodu is { } ck)
        {
            if (ck.Kod is not null) { p["@kod"] = ck.Kod; cariKosullari.Add("C.CODE = @kod"); }
            if (ck.Baslangic is not null) { p["@kodBas"] = ck.Baslangic; cariKosullari.Add("C.CODE >= @kodBas"); }
            if (ck.Bitis is not null) { p["@kodBit"] = ck.Bitis; cariKosullari.Add("C.CODE <= @kodBit"); }
            if (ck.JokerKalip is not null) { p["@kodJoker"] = LikeKalibi(ck.JokerKalip); cariKosullari.Add("C.CODE LIKE @kodJoker"); }
        }
        if (s.TicariIslemGruplari.Count > 0)
        {
            cariKosullari.Add("C.TRADINGGRP IN (" + Liste(p, "tg", s.TicariIslemGruplari) + ")");
        }
        // Ordering by number keeps the SQL and parameter names stable for the same filter; a
        // number outside 1 to 5 throws, and empty sets add no condition.
        foreach (var (no, degerler) in s.OzelKodlar.OrderBy(static x => x.Key))
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(no, 1);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(no, 5);
            if (degerler.Count == 0) { continue; }
            // Özel kod 1 CLCARD'da SPECODE, 2-5 ise SPECODE2..SPECODE5 kolonlarıdır.
            var kolon = no == 1 ? "SPECODE" : "SPECODE" + no.ToString(CultureInfo.InvariantCulture);
            cariKosullari.Add($"C.{kolon} IN ({Liste(p, $"oz{no}_", degerler)})");
        }
        if (s.YetkiKodlari.Count > 0)
        {
            cariKosullari.Add("C.CYPHCODE IN (" + Liste(p, "yk", s.YetkiKodlari) + ")");
        }

        // Line rules are copied with alias Q and keep the same parameter names, so one binding
        // serves both copies.
        var yapi = string.Join(" AND ", ana.Select(static x => x.Replace("P.", "Q.", StringComparison.Ordinal)));
        var dovizKosulu = s.DovizAyrimi ? " AND Q.TRCURR = A.TRCURR" : "";
        // A is the candidate row itself, so a line is listed only if its card has a qualifying
        // line with SIGN 0 and one with SIGN 1, in the same currency when DovizAyrimi is set.
        var sql = new StringBuilder(
            $"""
            SELECT P.LOGICALREF, P.CARDREF, C.CODE, C.DEFINITION_, P.SIGN, P.DATE_, P.PROCDATE, P.TOTAL, P.PAID, P.TRCURR,
                   P.MODULENR, P.TRCODE, P.FICHEREF, 0 AS IPTAL
            FROM {pay} P
            INNER JOIN {cari} C ON C.LOGICALREF = P.CARDREF
            WHERE {string.Join(" AND ", ana.Concat(cariKosullari))}
              AND EXISTS (SELECT 1 FROM {pay} A
                          WHERE A.LOGICALREF = P.LOGICALREF
                            AND EXISTS (SELECT 1 FROM {pay} Q WHERE Q.CARDREF = A.CARDREF AND Q.SIGN = 0 AND {yapi}{dovizKosulu})
                            AND EXISTS (SELECT 1 FROM {pay} Q WHERE Q.CARDREF = A.CARDREF AND Q.SIGN = 1 AND {yapi}{dovizKosulu}))
            ORDER BY C.CODE, P.TRCURR, P.SIGN, P.DATE_, P.LOGICALREF
            """);
        return new Sonuc(sql.ToString(), p);
    }

    private static string Liste(Dictionary<string, object> p, string onek, IEnumerable<object> degerler)
    {
        var yer = new List<string>();
        foreach (var d in degerler)
        {
            var ad = "@" + onek + yer.Count.ToString(CultureInfo.InvariantCulture);
            p[ad] = d;
            yer.Add(ad);
        }
        return string.Join(", ", yer);
    }

    /// <summary>Joker kalıbını LIKE desenine çevirir: * → %, joker olmayan % _ [ karakterleri köşeli parantezle kaçırılır.</summary>
    internal static string LikeKalibi(string joker)
    {
        // Example: AB*_1 becomes AB%[_]1; all other characters are copied unchanged.
        var sb = new StringBuilder(joker.Length + 4);
        foreach (var c in joker) { sb.Append(c switch { '*' => "%", '%' => "[%]", '_' => "[_]", '[' => "[[]", _ => c.ToString() }); }
        return sb.ToString();
    }

    public sealed record Sonuc(string Sql, IReadOnlyDictionary<string, object> Parametreler);
}
