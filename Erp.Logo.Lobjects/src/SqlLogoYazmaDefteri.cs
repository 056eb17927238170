/*
 * Keeps a record of Logo write attempts in a SQL Server table, with one row per 64-character key,
 * so that a key can be checked before a write is repeated. EnsureAsync creates the table and its
 * indexes if they are missing. BaslatAsync opens or reopens the row for a key in the Basladi state
 * and returns its Id, and TamamlaAsync later writes the outcome to that Id. Every method opens and
 * disposes its own connection through AcAsync. The table name is checked once and then placed
 * directly into each SQL text.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace Erp.Logo.Lobjects;

/// <summary>Yazma kaydının SQL Server tablosundaki karşılığı.</summary>
public sealed partial class SqlLogoYazmaDefteri : ILogoYazmaDefteri
{
    /// <summary>
    /// Oku reads by ordinal 0 to 13, so this column order must stay in step with it.
    /// </summary>
    private const string Kolonlar =
        "Id, Anahtar, Kaynak, KaynakAnahtari, Varlik, Kanal, Firma, Durum, " +
        "KayitNo, Hata, DenemeSayisi, Kullanici, OlusmaUtc, GuncellemeUtc";

    /// <summary>
    /// Called again on every AcAsync, so the connection string is read fresh for each operation.
    /// </summary>
    private readonly Func<string> _baglanti;
    private readonly string _tablo;

    /// <param name="baglanti">Bağlantı dizesini veren işlev.</param>
    /// <param name="tablo">Defter tablosunun adı (dbo şemasında).</param>
    public SqlLogoYazmaDefteri(Func<string> baglanti, string tablo)
    {
        _baglanti = baglanti ?? throw new ArgumentNullException(nameof(baglanti));
        // Checked here because every command puts _tablo into the SQL text itself rather than
        // passing it as a parameter.
        _tablo = TabloAdi(tablo);
    }

    /// <summary>Tablo adı SQL'e birleştirilmeden önce harf/rakam/alt çizgi kuralına göre doğrulanır.</summary>
    public static string TabloAdi(string tablo)
    {
        // The pattern needs a letter or underscore first and allows up to 100 more letters, digits
        // or underscores. "LogoDefter" passes, while "dbo.X" fails on the dot.
        if (string.IsNullOrWhiteSpace(tablo) || !GecerliAd().IsMatch(tablo))
        {
            throw new ArgumentException("Geçersiz defter tablo adı: '" + tablo + "'.", nameof(tablo));
        }
        return tablo;
    }

    public async Task EnsureAsync(CancellationToken ct = default)
    {
        await using var cn = await AcAsync(ct);
        // The OBJECT_ID guard makes repeated calls harmless, and it never alters a table that
        // already exists. The unique index on Anahtar keeps one row per key.
        await using var cmd = new SqlCommand($"""
            IF OBJECT_ID(N'dbo.{_tablo}', N'U') IS NULL
            BEGIN
              CREATE TABLE dbo.{_tablo}(
                Id BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_{_tablo} PRIMARY KEY,
                Anahtar CHAR(64) NOT NULL,
                Kaynak NVARCHAR(40) NOT NULL,
                KaynakAnahtari NVARCHAR(200) NOT NULL,
                Varlik NVARCHAR(100) NOT NULL,
                Kanal NVARCHAR(20) NOT NULL,
                Firma INT NOT NULL,
                Durum INT NOT NULL,
                KayitNo NVARCHAR(100) NULL,
                Hata NVARCHAR(1000) NULL,
                DenemeSayisi INT NOT NULL CONSTRAINT DF_{_tablo}_Deneme DEFAULT(1),
                Kullanici NVARCHAR(100) NULL,
                OlusmaUtc DATETIMEOFFSET NOT NULL CONSTRAINT DF_{_tablo}_Olusma DEFAULT(SYSDATETIMEOFFSET()),
                GuncellemeUtc DATETIMEOFFSET NOT NULL CONSTRAINT DF_{_tablo}_Guncelleme DEFAULT(SYSDATETIMEOFFSET()));
              CREATE UNIQUE INDEX UX_{_tablo}_Anahtar ON dbo.{_tablo}(Anahtar);
              CREATE INDEX IX_{_tablo}_Olusma ON dbo.{_tablo}(OlusmaUtc DESC);
            END
            """, cn);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<LogoYazmaKaydi?> BulAsync(string anahtar, CancellationToken ct = default)
    {
        await using var cn = await AcAsync(ct);
        // The successful states are written as integer literals, so if Basarili held 2 and 3 the
        // filter would read "Durum IN (2,3)".
        var basari = string.Join(",", LogoYazmaDurumlari.Basarili.Select(d => (int)d));
        await using var cmd = new SqlCommand(
            $"SELECT TOP 1 {Kolonlar} FROM dbo.{_tablo} WHERE Anahtar=@k AND Durum IN ({basari})", cn);
        cmd.Parameters.Add("@k", System.Data.SqlDbType.Char, 64).Value = anahtar;
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? Oku(r) : null;
    }

    public async Task<long> BaslatAsync(LogoYazmaIstegi i, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(i);
        await using var cn = await AcAsync(ct);
        // For an existing key, this increments DenemeSayisi, resets Durum to Basladi, clears Hata
        // and returns the same Id. For a new key, it inserts a row whose DenemeSayisi and
        // timestamps come from the column defaults.
        await using var cmd = new SqlCommand($"""
            DECLARE @id BIGINT = (SELECT Id FROM dbo.{_tablo} WITH (UPDLOCK, HOLDLOCK) WHERE Anahtar=@k);
            IF @id IS NULL
              INSERT INTO dbo.{_tablo}(Anahtar, Kaynak, KaynakAnahtari, Varlik, Kanal, Firma, Durum, Kullanici)
              OUTPUT INSERTED.Id VALUES (@k, @kay, @ka, @v, @kan, @f, @d, @u);
            ELSE
            BEGIN
              UPDATE dbo.{_tablo} SET DenemeSayisi=DenemeSayisi+1, Durum=@d, Hata=NULL, Kullanici=@u,
                GuncellemeUtc=SYSDATETIMEOFFSET() WHERE Id=@id;
              SELECT @id;
            END
            """, cn);
        cmd.Parameters.Add("@k", System.Data.SqlDbType.Char, 64).Value = i.Anahtar;
        // Kes trims each value to its column width, and turns null into an empty string because
        // these columns are NOT NULL.
        cmd.Parameters.Add("@kay", System.Data.SqlDbType.NVarChar, 40).Value = Kes(i.Kaynak, 40);
        cmd.Parameters.Add("@ka", System.Data.SqlDbType.NVarChar, 200).Value = Kes(i.KaynakAnahtari, 200);
        cmd.Parameters.Add("@v", System.Data.SqlDbType.NVarChar, 100).Value = Kes(i.Varlik, 100);
        cmd.Parameters.Add("@kan", System.Data.SqlDbType.NVarChar, 20).Value = Kes(i.Kanal, 20);
        cmd.Parameters.Add("@f", System.Data.SqlDbType.Int).Value = i.Firma;
        cmd.Parameters.Add("@d", System.Data.SqlDbType.Int).Value = (int)LogoYazmaDurumu.Basladi;
        // KesN keeps null as null, so this nullable column stores DBNull instead of an empty
        // string.
        cmd.Parameters.Add("@u", System.Data.SqlDbType.NVarChar, 100).Value = KesN(i.Kullanici, 100) ?? (object)DBNull.Value;
        var sonuc = await cmd.ExecuteScalarAsync(ct);
        // Both branches of the batch return exactly one Id value, which becomes the scalar result.
        return Convert.ToInt64(sonuc);
    }

    public async Task TamamlaAsync(long id, LogoYazmaDurumu durum, string? kayitNo, string? hata,
        CancellationToken ct = default)
    {
        await using var cn = await AcAsync(ct);
        // If the id does not exist, no rows are updated and no error is raised.
        await using var cmd = new SqlCommand(
            $"UPDATE dbo.{_tablo} SET Durum=@d, KayitNo=@no, Hata=@h, GuncellemeUtc=SYSDATETIMEOFFSET() WHERE Id=@id", cn);
        cmd.Parameters.Add("@id", System.Data.SqlDbType.BigInt).Value = id;
        cmd.Parameters.Add("@d", System.Data.SqlDbType.Int).Value = (int)durum;
        cmd.Parameters.Add("@no", System.Data.SqlDbType.NVarChar, 100).Value = KesN(kayitNo, 100) ?? (object)DBNull.Value;
        cmd.Parameters.Add("@h", System.Data.SqlDbType.NVarChar, 1000).Value = KesN(hata, 1000) ?? (object)DBNull.Value;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<LogoYazmaKaydi>> ListeleAsync(
        DateTimeOffset? baslangic = null, int azami = 5000, CancellationToken ct = default)
    {
        await using var cn = await AcAsync(ct);
        await using var cmd = new SqlCommand(
            $"SELECT TOP (@n) {Kolonlar} FROM dbo.{_tablo} WHERE (@b IS NULL OR OlusmaUtc >= @b) " +
            "ORDER BY OlusmaUtc DESC, Id DESC", cn);
        // Keeps the row count between 1 and 50000, so 0 becomes 1 and 100000 becomes 50000.
        cmd.Parameters.Add("@n", System.Data.SqlDbType.Int).Value = Math.Clamp(azami, 1, 50000);
        // When baslangic is null, @b IS NULL turns off the date filter.
        cmd.Parameters.Add("@b", System.Data.SqlDbType.DateTimeOffset).Value = baslangic ?? (object)DBNull.Value;
        var liste = new List<LogoYazmaKaydi>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) liste.Add(Oku(r));
        return liste;
    }

    private async Task<SqlConnection> AcAsync(CancellationToken ct)
    {
        // If opening fails, the connection is disposed before the exception is rethrown. On
        // success, the caller owns and disposes it.
        var cn = new SqlConnection(_baglanti());
        try { await cn.OpenAsync(ct); return cn; }
        catch { await cn.DisposeAsync(); throw; }
    }

    /// <summary>
    /// Anahtar is trimmed because the CHAR(64) column pads shorter keys with trailing spaces.
    /// </summary>
    private static LogoYazmaKaydi Oku(SqlDataReader r) => new(
        r.GetInt64(0), r.GetString(1).Trim(), r.GetString(2), r.GetString(3), r.GetString(4),
        r.GetString(5), r.GetInt32(6), (LogoYazmaDurumu)r.GetInt32(7),
        r.IsDBNull(8) ? null : r.GetString(8), r.IsDBNull(9) ? null : r.GetString(9),
        r.GetInt32(10), r.IsDBNull(11) ? null : r.GetString(11), r.GetDateTimeOffset(12), r.GetDateTimeOffset(13));

    /// <summary>
    /// Keeps the first n characters, so "abcdef" with 4 gives "abcd", and null gives "".
    /// </summary>
    private static string Kes(string? s, int n) => (s ?? "").Length <= n ? s ?? "" : s![..n];
    private static string? KesN(string? s, int n) => s is null ? null : Kes(s, n);

    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]{0,100}$")]
    private static partial Regex GecerliAd();
}
