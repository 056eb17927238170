/*
 * Stores closing definitions in a SQL table as JSON, one row per definition with its name, active
 * and deleted flags and audit columns. Reads select the JSON, the last editor and the change time,
 * and map each row through Esle, which drops rows whose JSON cannot be read. KaydetAsync
 * validates, checks that the name is unique, then inserts or updates. SilAsync only flags a row as
 * deleted, so GetirSilinenDahilAsync can still load it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Erp.Ajan.Veri;

namespace BorcTakip.Core.Tanimlar;

public sealed class TanimDeposu : ITanimOkuyucu
{
    /// <summary>
    /// The Veri column is written and read with these options (web defaults, enums as strings), so
    /// changing them changes how existing rows deserialize.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = false,
    };

    readonly AjanSql sql;

    public TanimDeposu(AjanSql sql) => this.sql = sql;

    /// <summary>
    /// Tanım tablosunun şeması; <paramref name="onek"/> = tablonun öneki.
    /// </summary>
    public static string Semasi(string onek) =>
        $"""
        IF OBJECT_ID(N'dbo.{onek}_Tanim', N'U') IS NULL
        CREATE TABLE dbo.{onek}_Tanim (
            Id UNIQUEIDENTIFIER NOT NULL CONSTRAINT PK_{onek}_Tanim PRIMARY KEY,
            Ad NVARCHAR(200) NOT NULL,
            Aktif BIT NOT NULL,
            Silindi BIT NOT NULL CONSTRAINT DF_{onek}_Tanim_Silindi DEFAULT (0),
            Veri NVARCHAR(MAX) NOT NULL,
            Olusturan NVARCHAR(128) NULL,
            Olusturma DATETIMEOFFSET NOT NULL CONSTRAINT DF_{onek}_Tanim_Olusturma DEFAULT (SYSDATETIMEOFFSET()),
            Degistiren NVARCHAR(128) NULL,
            Degisiklik DATETIMEOFFSET NOT NULL CONSTRAINT DF_{onek}_Tanim_Degisiklik DEFAULT (SYSDATETIMEOFFSET()));
        """;

    /// <summary>
    /// Every query in this class uses this fixed name; Semasi builds its script from the prefix it
    /// is given.
    /// </summary>
    string Tablo => "dbo.BT_Tanim";

    /// <inheritdoc/>
    public async Task<List<TanimOzeti>> ListeAsync(CancellationToken ct = default) =>
        (await sql.SorguAsync("SELECT Veri, Degistiren, Degisiklik FROM " + Tablo + " WHERE Silindi = 0 ORDER BY Ad", Esle, ct)).OfType<TanimOzeti>().ToList();

    /// <summary>
    /// A missing id, a deleted row or unreadable JSON all end as null here, because Esle yields
    /// null and FirstOrDefault passes it on.
    /// </summary>
    public async Task<KapamaTanimi?> GetirAsync(Guid id, CancellationToken ct = default) =>
        (await sql.SorguAsync(
            "SELECT Veri, Degistiren, Degisiklik FROM " + Tablo + " WHERE Id = @id AND Silindi = 0",
            Esle, ct, ("@id", id)))
        .FirstOrDefault()?.Tanim;

    /// <summary>Silinmiş tanımlar da dahil getirir.</summary>
    public async Task<KapamaTanimi?> GetirSilinenDahilAsync(Guid id, CancellationToken ct = default) =>
        (await sql.SorguAsync(
            "SELECT Veri, Degistiren, Degisiklik FROM " + Tablo + " WHERE Id = @id",
            Esle, ct, ("@id", id)))
        .FirstOrDefault()?.Tanim;

    public async Task<IReadOnlyList<string>> KaydetAsync(KapamaTanimi t, string kullanici, CancellationToken ct = default)
    {
        List<string> hatalar = t.Dogrula().ToList();
        string ad = t.Ad.Trim();
        // The duplicate check runs only after validation passes. It skips deleted rows and the
        // definition's own Id, and compares names with Turkish case-insensitive collation, so
        // "kapama" and "KAPAMA" collide.
        if (hatalar.Count == 0 &&
            await sql.TekDegerAsync<int>(
                "SELECT COUNT(*) FROM " + Tablo + " WHERE Silindi = 0 AND Id <> @id AND Ad = @ad COLLATE Turkish_CI_AS",
                ct, ("@id", t.Id), ("@ad", ad)) > 0) {
            hatalar.Add("«" + ad + "» adında başka bir tanım var.");
        }
        if (hatalar.Count > 0) {
            return hatalar;
        }
        // The trimmed name goes into both the JSON and the Ad column, so names that differ only by
        // surrounding spaces count as duplicates.
        string veri = JsonSerializer.Serialize(t with { Ad = ad }, Json);
        // The update branch resets Silindi to 0, so saving with a deleted definition's id restores
        // it. The insert branch relies on column defaults for Silindi, Olusturma and Degisiklik.
        await sql.CalistirAsync(
            "IF EXISTS (SELECT 1 FROM " + Tablo + " WHERE Id = @id)\r\n" +
            "    UPDATE " + Tablo + " SET Ad = @ad, Aktif = @aktif, Silindi = 0, Veri = @veri, Degistiren = @k, Degisiklik = SYSDATETIMEOFFSET() WHERE Id = @id\r\n" +
            "ELSE\r\n" +
            "    INSERT " + Tablo + " (Id, Ad, Aktif, Veri, Olusturan, Degistiren) VALUES (@id, @ad, @aktif, @veri, @k, @k)",
            ct,
            ("@id", t.Id), ("@ad", ad), ("@aktif", t.Aktif), ("@veri", veri), ("@k", kullanici));
        // An empty list means the definition was saved.
        return [];
    }

    /// <summary>Silmek <b>kayıttan çıkarmak</b> — satır kalıyor, yalnız silindi ve pasif işaretleniyor.</summary>
    public Task SilAsync(Guid id, string kullanici, CancellationToken ct = default) =>
        sql.CalistirAsync(
            "UPDATE " + Tablo + " SET Silindi = 1, Aktif = 0, Degistiren = @k, Degisiklik = SYSDATETIMEOFFSET() WHERE Id = @id",
            ct, ("@id", id), ("@k", kullanici));

    /// <summary>Okunamayan JSON satırı atlanır (null döner).</summary>
    static TanimOzeti? Esle(IDataRecord r)
    {
        KapamaTanimi? tanim;
        try {
            // Column 0 is Veri. A JSON literal null deserializes to null and is rejected below.
            tanim = JsonSerializer.Deserialize<KapamaTanimi>(r.GetString(0), Json);
        } catch (JsonException) {
            return null;
        }
        if (tanim is null) {
            return null;
        }
        // The editor in column 1 may be NULL. Column 2 is cast straight to DateTimeOffset,
        // matching the DATETIMEOFFSET column.
        return new TanimOzeti(tanim, r.IsDBNull(1) ? null : r.GetString(1), (DateTimeOffset)r.GetValue(2));
    }
}
