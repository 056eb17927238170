/*
 * Reads PAYTRANS closing candidates for a firm and period: `OkuAsync` gets the SQL text and its
 * parameter list from `AdaySorgusu.Olustur`, runs it on a new connection, and passes the command
 * to `SatirlarAsync`. `SatirlarAsync` is shared with `SqlCariGoruntuOkuyucu` and turns each result
 * row into a `PaytransSatiri`. The small converters at the end replace database nulls with
 * defaults.
 */
namespace Erp.BorcKapama;

using System.Data.Common;
using Microsoft.Data.SqlClient;

/// <summary>Geğerlı veritabanındaki PAYTRANS'ten kapatma adaylarını okur; sorgu <see cref="AdaySorgusu"/> ile kurulur.</summary>
public static class SqlAdayOkuyucu
{
    /// <summary>Firma/dönem ve süzgece göre adayları tipli satırlar olarak okur.</summary>
    public static async Task<IReadOnlyList<PaytransSatiri>> OkuAsync(string baglanti, int firma, int donem, KapamaSuzgeci suzgec, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baglanti);
        var sorgu = AdaySorgusu.Olustur(firma, donem, suzgec);
        await using var cn = new SqlConnection(baglanti);
        await cn.OpenAsync(ct).ConfigureAwait(false);
        // The timeout is in seconds and applies to this one candidate query.
        await using var k = new SqlCommand(sorgu.Sql, cn) { CommandTimeout = 120 };
        // `AddWithValue` infers each parameter's SQL type from the runtime type of its value.
        foreach (var (ad, deger) in sorgu.Parametreler)
            k.Parameters.AddWithValue(ad, deger);
        return await SatirlarAsync(k, ct).ConfigureAwait(false);
    }

    /// <summary>PAYTRANS sorgusunun sonucunu tipli satırlar olarak okur; kapama alanları yalnızca üçü de sorguda varsa doldurulur.</summary>
    internal static async Task<IReadOnlyList<PaytransSatiri>> SatirlarAsync(SqlCommand k, CancellationToken ct)
    {
        var liste = new List<PaytransSatiri>();
        await using var r = await k.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Column names are collected case-insensitively, so the closing columns are found whatever
        // case the query uses.
        var alanlar = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Reading a column the query does not return would throw, so the three closing fields are
        // read only when all three are present and are left null otherwise.
        var kapama = alanlar.Contains("CROSSREF") && alanlar.Contains("CROSSTOTAL") && alanlar.Contains("CLOSINGRATE");
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            liste.Add(new PaytransSatiri(Uzun(r["LOGICALREF"]), Uzun(r["CARDREF"]), Metin(r["CODE"]), Metin(r["DEFINITION_"]), (int)Uzun(r["SIGN"]), Tarih(r["DATE_"]), Tarih(r["PROCDATE"]), Tutar(r["TOTAL"]), Tutar(r["PAID"]), (int)Uzun(r["TRCURR"]), (int)Uzun(r["MODULENR"]), (int)Uzun(r["TRCODE"]), Uzun(r["FICHEREF"]), Uzun(r["IPTAL"]) != 0, kapama ? Uzun(r["CROSSREF"]) : null, kapama ? Tutar(r["CROSSTOTAL"]) : null, kapama ? Tutar(r["CLOSINGRATE"]) : null));
        return liste;
    }

    /// <summary>
    /// A null and a stored 0 both come back as 0, so the caller cannot tell them apart; the IPTAL
    /// flag is true for any non-zero value.
    /// </summary>
    private static long Uzun(object v) => v is DBNull or null ? 0 : Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A null becomes an empty string, and surrounding spaces are trimmed.
    /// </summary>
    private static string Metin(object v) => v is DBNull or null ? "" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)!.Trim();
    /// <summary>
    /// Anything that is not a DateTime, including DBNull, becomes `DateTime.MinValue`.
    /// </summary>
    private static DateTime Tarih(object v) => v is DateTime d ? d : DateTime.MinValue;
    /// <summary>
    /// Amounts are rounded to 4 places with the default banker's rounding, so 1.23445 becomes
    /// 1.2344.
    /// </summary>
    private static decimal Tutar(object v) => v is DBNull or null ? 0m : Math.Round(Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture), 4);
}
