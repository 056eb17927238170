/*
 * Reads the project-control value of one firm's accounting accounts with plain SELECT statements
 * over a connection opened with read-only intent. Sql and SayiSql build the statement text from
 * the firm number. OkuAsync binds each account code as its own @h parameter and maps each code to
 * its value, and KontrolluSayisiAsync counts the accounts whose value is nonzero. Each call opens
 * and disposes its own connection, with the connect timeout capped at 15 seconds and the command
 * timeout set to 30.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace Erp.Logo.Lobjects;

/// <summary>
/// Muhasebe hesap kartlarının PROJECTCTRL bilgisini LG_..._EMUHACC tablosundan salt okunur bağlantıyla okur;
/// yalnızca SELECT çalıştırır.
/// </summary>
public sealed class LogoHesapProjeKontrolu
{
    /// <summary>
    /// Upper bound on distinct codes per OkuAsync call; codes beyond it are not queried, so they
    /// are absent from the result like accounts that do not exist.
    /// </summary>
    public const int EnCok = 200;

    private readonly string _baglantiDizesi;
    private readonly int _firma;

    public LogoHesapProjeKontrolu(string baglantiDizesi, int firma)
    {
        _baglantiDizesi = baglantiDizesi;
        _firma = firma;
    }

    public static string Sql(int firma, int adet) => "SELECT A.CODE, A.PROJECTCTRL FROM LG_"
        + LogoTablo.Firma3(firma)
        + "_EMUHACC A WITH (NOLOCK) WHERE A.CODE IN ("
        + string.Join(", ", Enumerable.Range(0, Math.Max(1, adet)).Select(i =>
            "@h" + i.ToString(CultureInfo.InvariantCulture)))
        + ")";

    /// <summary>
    /// PROJECTCTRL değeri sıfırdan farklı olan hesapların sayısı.
    /// </summary>
    public static string SayiSql(int firma) => "SELECT COUNT(*) FROM LG_"
        + LogoTablo.Firma3(firma)
        + "_EMUHACC A WITH (NOLOCK) WHERE ISNULL(A.PROJECTCTRL, 0) <> 0";

    public async Task<int> KontrolluSayisiAsync(CancellationToken ct = default)
    {
        var csb = new SqlConnectionStringBuilder(_baglantiDizesi) { ApplicationIntent = ApplicationIntent.ReadOnly };
        // This only lowers a longer timeout; a shorter value from the connection string is kept.
        if (csb.ConnectTimeout > 15)
        {
            csb.ConnectTimeout = 15;
        }
        await using var sql = new SqlConnection(csb.ConnectionString);
        await sql.OpenAsync(ct);
        await using var sorgu = new SqlCommand(SayiSql(_firma), sql) { CommandTimeout = 30 };
        object? bulunan = await sorgu.ExecuteScalarAsync(ct);
        // A null scalar becomes 0; SayiSql uses ISNULL, so rows with a null value are not counted.
        return Convert.ToInt32(bulunan ?? 0, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Kod -> PROJECTCTRL. PROJECTCTRL boşsa değer sıfırdır; bulunmayan hesaplar sözlükte yer almaz.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, int>> OkuAsync(IEnumerable<string> hesaplar,
        CancellationToken ct = default)
    {
        // Blank codes are dropped, the rest are trimmed, deduplicated ignoring case and cut to
        // EnCok, so the parameter count matches Sql(_firma, kodlar.Count).
        var kodlar = hesaplar.Where(h => !string.IsNullOrWhiteSpace(h)).Select(h => h.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(EnCok).ToList();
        var sonuc = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Empty input returns an empty dictionary without opening a connection.
        if (kodlar.Count == 0)
        {
            return sonuc;
        }
        var csb = new SqlConnectionStringBuilder(_baglantiDizesi) { ApplicationIntent = ApplicationIntent.ReadOnly };
        if (csb.ConnectTimeout > 15)
        {
            csb.ConnectTimeout = 15;
        }
        await using var sql = new SqlConnection(csb.ConnectionString);
        await sql.OpenAsync(ct);
        await using var sorgu = new SqlCommand(Sql(_firma, kodlar.Count), sql) { CommandTimeout = 30 };
        for (int i = 0; i < kodlar.Count; i++)
        {
            // Parameter names must match the @h placeholders that Sql produces for the same index.
            sorgu.Parameters.Add(new SqlParameter("@h" + i.ToString(CultureInfo.InvariantCulture),
                SqlDbType.VarChar, 101) { Value = kodlar[i] });
        }
        await using var okuyucu = await sorgu.ExecuteReaderAsync(ct);
        while (await okuyucu.ReadAsync(ct))
        {
            // Rows with a null code are skipped and a null PROJECTCTRL maps to 0; because the
            // dictionary ignores case, codes that differ only in case share one entry.
            if (okuyucu.IsDBNull(0))
            {
                continue;
            }
            string kod = Convert.ToString(okuyucu.GetValue(0), CultureInfo.InvariantCulture)!.Trim();
            sonuc[kod] = okuyucu.IsDBNull(1) ? 0
                : Convert.ToInt32(okuyucu.GetValue(1), CultureInfo.InvariantCulture);
        }
        return sonuc;
    }
}
