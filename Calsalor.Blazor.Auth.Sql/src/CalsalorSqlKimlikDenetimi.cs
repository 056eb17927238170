/*
 * Writes each authentication event as one row in the prefixed audit table. The connection comes
 * from the schema helper, which first makes sure the tables exist. Text fields are cut to their
 * column widths before the insert. Only SqlException is caught and dropped, so other exception
 * types still reach the caller.
 */
using Microsoft.Data.SqlClient;

namespace Calsalor.Blazor.Auth.Sql;

/// <summary>Kimlik denetim deposu (MSSQL). Denetim yazımı ana işlemi BOZMAZ:
/// SQL hatası sessizce yutulur.</summary>
public sealed class CalsalorSqlKimlikDenetimi : ICalsalorKimlikDenetimi
{
    private readonly Func<string> _baglanti;
    private readonly string _onek;
    private readonly string _tablo;

    public CalsalorSqlKimlikDenetimi(Func<string> baglanti, string onek)
    {
        _baglanti = baglanti;
        _onek = onek;
        // The table name is built once here, and Tablo throws for an invalid prefix, so a bad
        // prefix fails when the object is constructed rather than on the first write.
        _tablo = CalsalorSqlKimlikSemasi.Tablo(_onek, "KIMLIK_DENETIM");
    }

    public async Task YazAsync(CalsalorKimlikOlayi o, CancellationToken ct = default)
    {
        try
        {
            // The connection string delegate is invoked on every write, so each call gets its own
            // connection.
            await using var cn = await CalsalorSqlKimlikSemasi.AcAsync(_baglanti(), _onek, ct);
            await using var cmd = new SqlCommand(
                $"INSERT dbo.[{_tablo}] (ZamanUtc, Tur, KullaniciAdi, Basarili, Ayrinti, IstemciIp, Yapan)\n" +
                "VALUES (@z, @t, @k, @b, @a, @ip, @y)", cn);
            cmd.Parameters.Add("@z", System.Data.SqlDbType.DateTimeOffset).Value = o.ZamanUtc;
            // Values are cut to the NVARCHAR widths of the audit columns (50, 128, 1000, 64, 128).
            // For example, a 1200-character detail keeps its first 1000 characters instead of
            // making the insert fail.
            cmd.Parameters.AddWithValue("@t", Kes(o.Tur, 50));
            cmd.Parameters.AddWithValue("@k", Kes(o.KullaniciAdi, 128));
            cmd.Parameters.AddWithValue("@b", o.Basarili);
            cmd.Parameters.AddWithValue("@a", Kes(o.Ayrinti, 1000));
            // IstemciIp and Yapan are nullable columns, so a null value is sent as DBNull.
            cmd.Parameters.AddWithValue("@ip", (object?)Kes(o.IstemciIp, 64) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@y", (object?)Kes(o.Yapan, 128) ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (SqlException) { /* denetim kanıtı ana işlemi durdurmaz */ }
    }

    /// <summary>
    /// A null input stays null. For "abcdef" with n = 3 the result is "abc", and shorter strings
    /// are returned unchanged.
    /// </summary>
    private static string? Kes(string? s, int n) => s is null ? null : (s.Length > n ? s[..n] : s);
}
