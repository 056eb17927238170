/*
 * Builds prefixed table names and creates the user and audit tables when they are first needed.
 * Tablo checks the prefix against a strict pattern before it is pasted into SQL identifiers.
 * AcAsync is what the stores call to get an open connection: before opening one, it runs the
 * creation script once per connection-string-and-prefix pair per process. A shared dictionary of
 * setup tasks tracks this, and a failed setup is dropped so a later call retries it.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace Calsalor.Blazor.Auth.Sql;

/// <summary>Kimlik tablo şeması (kullanıcı + denetim), adı önek ile izolasyon için.</summary>
public static partial class CalsalorSqlKimlikSemasi
{
    /// <summary>Mantıksal tablo adını önek ile üretir; önek güvensizse FIRLATIR.</summary>
    public static string Tablo(string onek, string ad)
    {
        // The pattern is an uppercase letter followed by up to 29 characters from A-Z, 0-9 and _,
        // so 1 to 30 characters in total. "APP_1" passes, while "app" or "1APP" throw. Only these
        // characters can reach the bracketed identifiers in the SQL text.
        if (onek is null || !OnekDeseni().IsMatch(onek))
            throw new ArgumentException(
                "Önek büyük harfle başlamalı ve yalnız A-Z, 0-9, _ içermeli (en çok 30).", nameof(onek));
        // For example, "APP" with "KULLANICI" gives "APP_KULLANICI".
        return onek + "_" + ad;
    }

    /// <summary>
    /// There is no IgnoreCase option, so lowercase letters are rejected.
    /// </summary>
    [GeneratedRegex("^[A-Z][A-Z0-9_]{0,29}$", RegexOptions.CultureInvariant)]
    private static partial Regex OnekDeseni();

    /// <summary>
    /// Stores the setup task, not a flag, so concurrent callers for the same key await the same
    /// work and later callers see a task that has already completed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task> Kurulumlar = new();

    /// <summary>Önek tablolarını kurar (bağlantı + önek başına bir kez/süreç), sonra açık bir bağlantı döner.</summary>
    internal static async Task<SqlConnection> AcAsync(string cs, string onek, CancellationToken ct)
    {
        var anahtar = cs + "|" + onek;
        try
        {
            // KurAsync gets no cancellation token, so one caller cancelling does not cancel the
            // shared setup that other callers await.
            await Kurulumlar.GetOrAdd(anahtar, _ => KurAsync(cs, onek));
        }
        catch
        {
            // Without this removal, GetOrAdd would keep handing out the faulted task and every
            // later call would rethrow the same failure.
            Kurulumlar.TryRemove(anahtar, out _); // başarısız denemeyi sonraki istek tekrar dener
            throw;
        }
        // Opened only after setup succeeds. The caller owns the connection and must dispose it.
        var cn = new SqlConnection(cs);
        await cn.OpenAsync(ct);
        return cn;
    }

    /// <summary>
    /// One batch creates both tables and their indexes. Each statement is guarded by an OBJECT_ID
    /// or sys.indexes check, so rerunning it against existing objects does nothing, and existing
    /// tables are left as they are without comparing columns. KullaniciAdi and Eposta use a
    /// case-insensitive collation, so lookups on them ignore case.
    /// </summary>
    private static async Task KurAsync(string cs, string onek)
    {
        var k = Tablo(onek, "KULLANICI");
        var d = Tablo(onek, "KIMLIK_DENETIM");
        await using var cn = new SqlConnection(cs);
        await cn.OpenAsync();
        await using var cmd = new SqlCommand(
            $@"IF OBJECT_ID(N'dbo.[{k}]', N'U') IS NULL
CREATE TABLE dbo.[{k}] (
  KullaniciAdi NVARCHAR(128) COLLATE Latin1_General_CI_AS NOT NULL CONSTRAINT [PK_{k}] PRIMARY KEY,
  AdSoyad NVARCHAR(200) NOT NULL CONSTRAINT [DF_{k}_AdSoyad] DEFAULT N'',
  Eposta NVARCHAR(256) COLLATE Latin1_General_CI_AS NOT NULL CONSTRAINT [DF_{k}_Eposta] DEFAULT N'',
  Telefon NVARCHAR(40) NOT NULL CONSTRAINT [DF_{k}_Telefon] DEFAULT N'',
  ParolaOzeti NVARCHAR(500) NOT NULL CONSTRAINT [DF_{k}_Ozet] DEFAULT N'',
  Roller NVARCHAR(1000) NOT NULL CONSTRAINT [DF_{k}_Roller] DEFAULT N'',
  Gruplar NVARCHAR(1000) NOT NULL CONSTRAINT [DF_{k}_Gruplar] DEFAULT N'',
  Kaynaklar NVARCHAR(MAX) NOT NULL CONSTRAINT [DF_{k}_Kaynaklar] DEFAULT N'',
  AktifMi BIT NOT NULL CONSTRAINT [DF_{k}_Aktif] DEFAULT 1,
  ParolaDegismeli BIT NOT NULL CONSTRAINT [DF_{k}_Degismeli] DEFAULT 1,
  HataliGirisSayisi INT NOT NULL CONSTRAINT [DF_{k}_Hatali] DEFAULT 0,
  KilitBitisUtc DATETIMEOFFSET NULL,
  SonGirisUtc DATETIMEOFFSET NULL,
  SonHataliGirisUtc DATETIMEOFFSET NULL,
  DegisiklikUtc DATETIMEOFFSET NOT NULL CONSTRAINT [DF_{k}_Degisiklik] DEFAULT SYSDATETIMEOFFSET(),
  Olusturuldu DATETIMEOFFSET NOT NULL CONSTRAINT [DF_{k}_Olusturuldu] DEFAULT SYSDATETIMEOFFSET());
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_{k}_Eposta' AND object_id = OBJECT_ID(N'dbo.[{k}]'))
CREATE INDEX [IX_{k}_Eposta] ON dbo.[{k}] (Eposta);
IF OBJECT_ID(N'dbo.[{d}]', N'U') IS NULL
CREATE TABLE dbo.[{d}] (
  Id BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT [PK_{d}] PRIMARY KEY,
  ZamanUtc DATETIMEOFFSET NOT NULL,
  Tur NVARCHAR(50) NOT NULL,
  KullaniciAdi NVARCHAR(128) COLLATE Latin1_General_CI_AS NOT NULL,
  Basarili BIT NOT NULL,
  Ayrinti NVARCHAR(1000) NOT NULL,
  IstemciIp NVARCHAR(64) NULL,
  Yapan NVARCHAR(128) NULL);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_{d}_Zaman' AND object_id = OBJECT_ID(N'dbo.[{d}]'))
CREATE INDEX [IX_{d}_Zaman] ON dbo.[{d}] (ZamanUtc DESC);", cn);
        await cmd.ExecuteNonQueryAsync();
    }
}
