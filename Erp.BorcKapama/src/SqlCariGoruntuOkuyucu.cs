/*
 * Reads every PAYTRANS row of one cari account for a fixed firm and period, adding the account
 * code and name from CLCARD, ordered by LOGICALREF. The constructor builds the SQL once.
 * `OkuAsync` only binds the account reference and passes the command to
 * `SqlAdayOkuyucu.SatirlarAsync`. The query selects CROSSREF, CROSSTOTAL and CLOSINGRATE, so the
 * closing fields of each row are filled.
 */
namespace Erp.BorcKapama;

using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient;

/// <summary>Tek cariye ait PAYTRANS hareketlerini okur.</summary>
public sealed class SqlCariGoruntuOkuyucu : ICariGoruntuOkuyucu
{
    private readonly string _baglanti;
    private readonly string _sql;

    /// <summary>PAYTRANS firma/dönem tablo adlarını kurar; sorgu cari referansı üzerinden parametrelenir.</summary>
    public SqlCariGoruntuOkuyucu(string baglanti, int firma, int donem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baglanti);
        // Table names cannot be SQL parameters, so they are written into the text. The ranges
        // 1–999 and 1–99 fit the D3 and D2 formats, for example firm 1 and period 1 give
        // LG_001_01_PAYTRANS.
        ArgumentOutOfRangeException.ThrowIfLessThan(firma, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(firma, 999);
        ArgumentOutOfRangeException.ThrowIfLessThan(donem, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(donem, 99);
        _baglanti = baglanti;
        // IPTAL is 1 when the row itself is cancelled, or when it belongs to the invoice module
        // and its linked INVOICE row has CANCELLED = 1.
        _sql = string.Create(CultureInfo.InvariantCulture, $"""
            SELECT P.LOGICALREF, P.CARDREF, C.CODE, C.DEFINITION_, P.SIGN, P.DATE_, P.PROCDATE, P.TOTAL, P.PAID, P.TRCURR,
                   P.MODULENR, P.TRCODE, P.FICHEREF, P.CROSSREF, P.CROSSTOTAL, P.CLOSINGRATE,
                   CASE WHEN P.CANCELLED <> 0 OR (P.MODULENR = {AdaySorgusu.FaturaModulu} AND EXISTS
                        (SELECT 1 FROM LG_{firma:D3}_{donem:D2}_INVOICE I WHERE I.LOGICALREF = P.FICHEREF AND I.CANCELLED = 1)) THEN 1 ELSE 0 END AS IPTAL
            FROM LG_{firma:D3}_{donem:D2}_PAYTRANS P
            INNER JOIN LG_{firma:D3}_CLCARD C ON C.LOGICALREF = P.CARDREF
            WHERE P.CARDREF = @cari
            ORDER BY P.LOGICALREF
            """);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PaytransSatiri>> OkuAsync(long cariRef, CancellationToken ct)
    {
        await using var cn = new SqlConnection(_baglanti);
        await cn.OpenAsync(ct).ConfigureAwait(false);
        await using var k = new SqlCommand(_sql, cn) { CommandTimeout = 120 };
        // The account reference is bound as a 64-bit value, matching `long cariRef`.
        k.Parameters.AddWithValue("@cari", cariRef);
        return await SqlAdayOkuyucu.SatirlarAsync(k, ct).ConfigureAwait(false);
    }
}
