/*
 * Sets up the agent's SQL Server storage. VeritabaniniGarantileAsync only creates the database
 * itself, from master, when it is missing. KurAsync then runs the prefixed table script, followed
 * by any extra scripts. Every table and index statement is guarded by an existence check, so setup
 * can be repeated safely.
 */
using Microsoft.Data.SqlClient;

namespace Erp.Ajan.Veri;

/// <summary>Ajanın tablo şablonu: önekli <c>_Config</c>, <c>_Calisma</c>, <c>_Eposta</c> tabloları.</summary>
public static class AjanSemasi
{
    /// <summary>
    /// The prefix is pasted directly into table, index and constraint names, so it must be a plain
    /// identifier fragment: for example, prefix "X" yields dbo.X_Config and DF_X_Config_Upd.
    /// </summary>
    public static string Betik(string onek) => $"""
        IF OBJECT_ID(N'dbo.{onek}_Config', N'U') IS NULL
        CREATE TABLE dbo.{onek}_Config (
            [Key] NVARCHAR(200) NOT NULL PRIMARY KEY,
            [Value] NVARCHAR(MAX) NULL,
            ProtectedValue NVARCHAR(MAX) NULL,
            UpdatedAt DATETIMEOFFSET NOT NULL CONSTRAINT DF_{onek}_Config_Upd DEFAULT SYSDATETIMEOFFSET());

        IF OBJECT_ID(N'dbo.{onek}_Calisma', N'U') IS NULL
        CREATE TABLE dbo.{onek}_Calisma (
            Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
            IsKodu NVARCHAR(64) NOT NULL,
            Tetik NVARCHAR(16) NOT NULL,
            Kullanici NVARCHAR(128) NULL,
            Baslangic DATETIMEOFFSET NOT NULL,
            Bitis DATETIMEOFFSET NULL,
            Durum NVARCHAR(16) NOT NULL,
            Ozet NVARCHAR(2000) NULL,
            Hata NVARCHAR(4000) NULL,
            EpostaDurumu NVARCHAR(32) NULL,
            EpostaHata NVARCHAR(2000) NULL,
            ArsivKlasoru NVARCHAR(400) NULL,
            Degerler NVARCHAR(MAX) NULL);

        IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_{onek}_Calisma_Is_Bas')
        CREATE INDEX IX_{onek}_Calisma_Is_Bas ON dbo.{onek}_Calisma (IsKodu, Baslangic DESC);

        IF OBJECT_ID(N'dbo.{onek}_Eposta', N'U') IS NULL
        CREATE TABLE dbo.{onek}_Eposta (
            Id BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
            CalismaId UNIQUEIDENTIFIER NULL,
            Zaman DATETIMEOFFSET NOT NULL CONSTRAINT DF_{onek}_Eposta_Zaman DEFAULT SYSDATETIMEOFFSET(),
            Alicilar NVARCHAR(2000) NOT NULL,
            Konu NVARCHAR(400) NOT NULL,
            Durum NVARCHAR(32) NOT NULL,
            Hata NVARCHAR(2000) NULL);
        """;

    /// <summary>Bağlantı dizesindeki <b>veritabanı yoksa</b> master üzerinden oluşturur. Tablo kurulumu <see cref="KurAsync"/>'e bırakılır.</summary>
    public static async Task VeritabaniniGarantileAsync(string baglantiDizesi, CancellationToken ct)
    {
        var b = new SqlConnectionStringBuilder(baglantiDizesi);
        var db = b.InitialCatalog;
        // With no catalog in the connection string there is nothing to create, so it returns
        // without doing anything.
        if (string.IsNullOrWhiteSpace(db)) return;
        // Connects to master because the target database may not exist yet and so cannot be
        // opened.
        b.InitialCatalog = "master";
        await using var con = new SqlConnection(b.ConnectionString);
        await con.OpenAsync(ct);
        // CREATE DATABASE cannot take its name as a parameter, so the name arrives as @db and is
        // wrapped with QUOTENAME inside dynamic SQL; the DB_ID check skips creation when the
        // database exists.
        await using var cmd = new SqlCommand("IF DB_ID(@db) IS NULL BEGIN DECLARE @s NVARCHAR(400) = N'CREATE DATABASE ' + QUOTENAME(@db); EXEC (@s); END", con);
        cmd.Parameters.AddWithValue("@db", db);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public static async Task KurAsync(AjanSql sql, string onek, IEnumerable<string> ekBetikler, CancellationToken ct)
    {
        // The base schema runs first, so the extra scripts can refer to the prefixed tables.
        await sql.CalistirAsync(Betik(onek), ct);
        // A null list is treated as empty; the scripts run one at a time, in the given order.
        foreach (var b in ekBetikler ?? [])
            await sql.CalistirAsync(b, ct);
    }
}
