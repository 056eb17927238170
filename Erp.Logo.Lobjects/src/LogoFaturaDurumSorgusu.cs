/*
 * Reads one invoice's header and all its lines in a single batch of two SELECTs. The table names
 * are built from the firm and period given to the constructor. OkuAsync opens a read-intent
 * connection, runs the batch with the invoice ref as its only parameter, and maps the first result
 * set to header values and the second to line records. It decides the accounted state with
 * LogoFaturaKodlamaKurallari.Muhasebelesti and returns null when no header row exists.
 */
using Microsoft.Data.SqlClient;
using System.Data;

namespace Erp.Logo.Lobjects;

/// <summary>
/// Kaynak sunucuda tek, yalniz okunur toplu sorgu. Satir basina ayri baglanti/sorgu atilmaz;
/// tum satirlar tek komutta okunur. Baglanti ApplicationIntent=ReadOnly ile kurulur ve
/// bu sinifta INSERT/UPDATE/DELETE yoktur.
/// </summary>
public sealed class LogoFaturaDurumSorgusu
{
    private readonly string baglaniAdresi;
    private readonly int firma;
    private readonly int donem;

    public LogoFaturaDurumSorgusu(string baglantiDizesi, int firma, int donem)
    {
        baglaniAdresi = baglantiDizesi;
        this.firma = firma;
        this.donem = donem;
    }

    /// <summary>Fatura basligi ve satirlari; satirlarda muhasebe hesabi, masraf merkezi ve proje kodu ile.</summary>
    public static string Sql(int firma, int donem)
    {
        string f = LogoTablo.Firma3(firma);
        // The period is written as two digits, so donem 3 gives "03" in names such as
        // LG_{f}_03_INVOICE.
        string d = donem.ToString("D2", System.Globalization.CultureInfo.InvariantCulture);
        // Both statements use the same @r. The LEFT joins keep a row whose account, center or
        // project ref matches nothing, leaving that code null. Lines are ordered by line number,
        // then by ref.
        return
$@"SELECT I.LOGICALREF, I.FICHENO, I.TRCODE, I.CANCELLED, I.ACCOUNTED, I.ACCFICHEREF, I.NETTOTAL, I.TOTALVAT, I.GROSSTOTAL, I.GUID, HP.CODE
FROM LG_{f}_{d}_INVOICE I WITH (NOLOCK)
LEFT OUTER JOIN LG_{f}_PROJECT HP WITH (NOLOCK) ON HP.LOGICALREF = I.PROJECTREF
WHERE I.LOGICALREF = @r;
SELECT L.LOGICALREF, L.INVOICELNNO, L.LINETYPE, A.CODE, C.CODE, P.CODE, L.VATMATRAH, L.VATAMNT
FROM LG_{f}_{d}_STLINE L WITH (NOLOCK)
LEFT OUTER JOIN LG_{f}_EMUHACC A WITH (NOLOCK) ON A.LOGICALREF = L.ACCOUNTREF
LEFT OUTER JOIN LG_{f}_EMCENTER C WITH (NOLOCK) ON C.LOGICALREF = L.CENTERREF
LEFT OUTER JOIN LG_{f}_PROJECT P WITH (NOLOCK) ON P.LOGICALREF = L.PROJECTREF
WHERE L.INVOICEREF = @r
ORDER BY L.INVOICELNNO, L.LOGICALREF;";
    }

    /// <summary>Faturayı ve tüm satırlarını tek seferde okur; faturada kilit tutulmaz.</summary>
    public async Task<LogoFaturaDurumu?> OkuAsync(int faturaRef, CancellationToken ct = default)
    {
        SqlConnectionStringBuilder builder = new(baglaniAdresi) { ApplicationIntent = ApplicationIntent.ReadOnly };
        // The connect timeout is capped at 15 seconds; a smaller value from the connection string
        // is kept.
        if (builder.ConnectTimeout > 15) { builder.ConnectTimeout = 15; }
        await using SqlConnection baglanti = new(builder.ConnectionString);
        await baglanti.OpenAsync(ct);
        await using SqlCommand komut = new(Sql(firma, donem), baglanti) { CommandTimeout = 30 };
        // The ref is sent as a typed Int parameter and is never pasted into the SQL text.
        komut.Parameters.Add(new SqlParameter("@r", SqlDbType.Int) { Value = faturaRef });
        await using SqlDataReader okuyucu = await komut.ExecuteReaderAsync(ct);
        // With no header row, the invoice is treated as not found, and the line result set is
        // never read.
        if (!await okuyucu.ReadAsync(ct))
        {
            return null;
        }
        (int logRef, string no, int tur, bool iptal, int muhasebeDurumu, int muhFisRef, decimal net, decimal kdv, decimal brut, string harici, string projeKod) =
            (Sayi(okuyucu, 0), Metin(okuyucu, 1)!, Sayi(okuyucu, 2), Sayi(okuyucu, 3) != 0, Sayi(okuyucu, 4), Sayi(okuyucu, 5), Para(okuyucu, 6), Para(okuyucu, 7), Para(okuyucu, 8), Metin(okuyucu, 9)!, Metin(okuyucu, 10)!);
        List<LogoFaturaSatirDurumu> satirlar = [];
        // The second result set holds the lines. If it is missing, the invoice is returned with an
        // empty line list.
        if (await okuyucu.NextResultAsync(ct))
        {
            while (await okuyucu.ReadAsync(ct))
            {
                // The column positions follow the second SELECT: ref, line number, line type, the
                // account, center and project codes, then VAT base and VAT amount.
                satirlar.Add(new(Sayi(okuyucu, 0), Sayi(okuyucu, 1), Sayi(okuyucu, 2), Metin(okuyucu, 3), Metin(okuyucu, 4), Metin(okuyucu, 5), Para(okuyucu, 6), Para(okuyucu, 7)));
            }
        }
        // The accounted state is derived from both the ACCOUNTED value and ACCFICHEREF together,
        // not from either one alone.
        bool muhasebelesti = LogoFaturaKodlamaKurallari.Muhasebelesti(muhasebeDurumu, muhFisRef);
        return new LogoFaturaDurumu(logRef, no, tur, iptal, muhasebelesti, muhFisRef, net, kdv, brut, harici, satirlar, projeKod);
    }

    /// <summary>
    /// A database null stays null, and trailing spaces are trimmed from any other value.
    /// </summary>
    private static string? Metin(SqlDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture)?.TrimEnd();
    /// <summary>
    /// A database null reads as 0, so a null CANCELLED counts as not cancelled.
    /// </summary>
    private static int Sayi(SqlDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A null amount reads as 0m, so it is indistinguishable from a real zero total.
    /// </summary>
    private static decimal Para(SqlDataReader r, int i) => r.IsDBNull(i) ? 0m : Convert.ToDecimal(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
}
