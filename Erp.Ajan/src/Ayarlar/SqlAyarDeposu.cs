/*
 * Keeps settings in a SQL Server table named from the configured prefix, through AjanSql. Each key
 * row has a Value column and a ProtectedValue column. Both writes upsert with MERGE and null the
 * other column, so a row holds either a plain or a protected value. The listing reads only plain
 * values.
 */
using System.Data;
using System.Text.Json;
using Erp.Ajan.Veri;

namespace Erp.Ajan.Ayarlar;

/// <summary>Ayarları SQL Server'daki konfigurasyon tablosunda tutar.</summary>
public sealed class SqlAyarDeposu : IAyarDeposu
{
    private readonly AjanSql _sql;
    private readonly AjanSecenekleri _s;

    public SqlAyarDeposu(AjanSql sql, AjanSecenekleri s)
    {
        _sql = sql;
        _s = s;
    }

    /// <summary>
    /// The prefix is put into the SQL text, not passed as a parameter; for example, prefix "Erp"
    /// gives dbo.Erp_Config.
    /// </summary>
    private string Tablo => $"dbo.{_s.TabloOneki}_Config";

    public Task<string?> OkuAsync(string anahtar, CancellationToken ct = default) =>
        _sql.TekDegerAsync<string>($"SELECT [Value] FROM {Tablo} WHERE [Key] = @k", ct, ("@k", anahtar));

    public Task<string?> KorunmusOkuAsync(string anahtar, CancellationToken ct = default) =>
        _sql.TekDegerAsync<string>($"SELECT ProtectedValue FROM {Tablo} WHERE [Key] = @k", ct, ("@k", anahtar));

    /// <summary>
    /// MERGE matches on the key. An update also refreshes UpdatedAt, while an insert supplies only
    /// the key and value and leaves the other columns to the table.
    /// </summary>
    public Task YazAsync(string anahtar, string deger, CancellationToken ct = default) =>
        _sql.CalistirAsync(
            $@"MERGE {Tablo} AS t USING (SELECT @k AS [Key]) AS s ON t.[Key] = s.[Key]
WHEN MATCHED THEN UPDATE SET [Value] = @v, ProtectedValue = NULL, UpdatedAt = SYSDATETIMEOFFSET()
WHEN NOT MATCHED THEN INSERT ([Key], [Value]) VALUES (@k, @v);", ct, ("@k", anahtar), ("@v", deger));

    public Task KorunmusYazAsync(string anahtar, string korunmusDeger, CancellationToken ct = default) =>
        _sql.CalistirAsync(
            $@"MERGE {Tablo} AS t USING (SELECT @k AS [Key]) AS s ON t.[Key] = s.[Key]
WHEN MATCHED THEN UPDATE SET ProtectedValue = @v, [Value] = NULL, UpdatedAt = SYSDATETIMEOFFSET()
WHEN NOT MATCHED THEN INSERT ([Key], ProtectedValue) VALUES (@k, @v);",
            ct, ("@k", anahtar), ("@v", korunmusDeger));

    public async Task<IReadOnlyDictionary<string, string?>> TumuAsync(CancellationToken ct = default)
    {
        // ProtectedValue is not selected, so secrets never appear in the listing. A NULL Value
        // becomes null.
        var liste = await _sql.SorguAsync($"SELECT [Key], [Value] FROM {Tablo}",
            (IDataRecord r) => (r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1)), ct);
        // The keys are case-insensitive, so two rows whose keys differ only by case make
        // ToDictionary throw.
        return liste.ToDictionary(x => x.Item1, x => x.Item2, StringComparer.OrdinalIgnoreCase);
    }
}
