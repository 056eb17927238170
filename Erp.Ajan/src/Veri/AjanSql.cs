/*
 * Runs raw parameterized SQL against the agent database using the connection string supplied by
 * IAjanBaglanti. Each public query opens its own connection through AcAsync, which refuses while
 * the string is blank. It builds the command with Komut and disposes both when the call ends.
 * DeneAsync is a static probe that tests any string independently of the configured one. Metin and
 * Zaman read nullable columns from reader rows.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace Erp.Ajan.Veri;

/// <summary>Ajan veritabanına ham SQL ile erişim. Bağlantı yapılandırılmadıkça açılmaz;
/// <see cref="Yapilandirildi"/> bunu bildirir.</summary>
public sealed class AjanSql
{
    private readonly IAjanBaglanti _baglanti;

    public AjanSql(IAjanBaglanti baglanti) => _baglanti = baglanti;

    /// <summary>
    /// The string is read from the provider on every access, not cached, so a string saved later is
    /// seen by the next call.
    /// </summary>
    public bool Yapilandirildi => !string.IsNullOrWhiteSpace(_baglanti.BaglantiDizesi);

    public async Task<int> CalistirAsync(string sql, CancellationToken ct,
        params (string Ad, object? Deger)[] p)
    {
        await using var con = await AcAsync(ct);
        await using var cmd = Komut(con, sql, p);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<T?> TekDegerAsync<T>(string sql, CancellationToken ct,
        params (string Ad, object? Deger)[] p)
    {
        await using var con = await AcAsync(ct);
        await using var cmd = Komut(con, sql, p);
        var r = await cmd.ExecuteScalarAsync(ct);
        // Null or DBNull gives default(T). Otherwise the value is converted to the underlying type
        // of a nullable T using invariant culture; e.g. a long scalar 42 requested as int? becomes
        // 42.
        return r is null || r is DBNull ? default : (T?)Convert.ChangeType(r,
            Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T),
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// esle runs once per row while the reader is open, so it must copy values out; the record is
    /// not usable after the loop ends.
    /// </summary>
    public async Task<List<T>> SorguAsync<T>(string sql, Func<IDataRecord, T> esle,
        CancellationToken ct, params (string Ad, object? Deger)[] p)
    {
        await using var con = await AcAsync(ct);
        await using var cmd = Komut(con, sql, p);
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        var liste = new List<T>();
        while (await rd.ReadAsync(ct)) liste.Add(esle(rd));
        return liste;
    }

    /// <summary>Dize geçerli mi, DB'ye açılıyor mu: başarıda null, aksi halde hata
    /// metni.</summary>
    public static async Task<string?> DeneAsync(string baglantiDizesi, CancellationToken ct)
    {
        try
        {
            await using var con = new SqlConnection(baglantiDizesi);
            await con.OpenAsync(ct);
            await using var cmd = new SqlCommand("SELECT 1", con);
            await cmd.ExecuteScalarAsync(ct);
            return null;
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException
            or ArgumentException)
        {
            return ex.Message;
        }
    }

    private async Task<SqlConnection> AcAsync(CancellationToken ct)
    {
        if (!Yapilandirildi)
            throw new InvalidOperationException(
                "Ajan veritabanı bağlantısı yapılandırılmamış (kurulum sihirbazı).");
        var con = new SqlConnection(_baglanti.BaglantiDizesi);
        await con.OpenAsync(ct);
        return con;
    }

    private static SqlCommand Komut(SqlConnection con, string sql,
        (string Ad, object? Deger)[] p)
    {
        // Null parameter values are sent as DBNull.Value, because ADO.NET treats a null parameter
        // value as not supplied; the command timeout is 120 seconds.
        var cmd = new SqlCommand(sql, con) { CommandTimeout = 120 };
        foreach (var (ad, deger) in p) cmd.Parameters.AddWithValue(ad, deger ?? DBNull.Value);
        return cmd;
    }

    internal static string? Metin(IDataRecord r, string kolon)
    {
        int i = r.GetOrdinal(kolon);
        return r.IsDBNull(i) ? null : r.GetString(i);
    }

    internal static DateTimeOffset? Zaman(IDataRecord r, string kolon)
    {
        int i = r.GetOrdinal(kolon);
        // The column must hold a DateTimeOffset value; any other non-null type makes the cast
        // throw InvalidCastException.
        return r.IsDBNull(i) ? null : (DateTimeOffset)r.GetValue(i);
    }
}
