/*
 * Holds the Logo connection settings, loads and saves them through the agent settings store, and
 * turns them into a Logo channel setting for one closing definition. It also lists the companies
 * and periods found in Logo's catalog tables. OkuAsync reads secret and text keys. YazAsync writes
 * them back and skips empty secrets, so a blank value leaves the stored one as it was. LogoKesif
 * opens a read-only connection, loads companies and periods with two queries, and groups the
 * periods under their company in memory.
 */
using Erp.Ajan.Ayarlar;
using Erp.Logo;
using Microsoft.Data.SqlClient;
using BorcTakip.Core.Tanimlar;

namespace BorcTakip.Core.Logo;

/// <summary>
/// Logo'ya giden kanallarin ayarlari: SQL Server baglantisi, logo!objects kullanicisi,
/// lisans uzantisi ve worker yolu. Kismi doluluk gecerli — yazim ayarlari bossa
/// YazimHazir false doner.
/// </summary>
public sealed record LogoAyarlari(
    string SqlBaglanti,
    string LogoKullanici,
    string LogoParola,
    string LoginUzantisi,
    string WorkerYolu = "")
{
    /// <summary>
    /// Parses the stored connection string and returns it with ApplicationIntent=ReadOnly set. All
    /// other keys are kept.
    /// </summary>
    public string SaltOkurBaglanti() => new SqlConnectionStringBuilder(SqlBaglanti)
        { ApplicationIntent = ApplicationIntent.ReadOnly }.ConnectionString;

    /// <summary>
    /// Each SQL field is parsed again from SqlBaglanti. With integrated security, the user and
    /// password are sent empty. CanliOnayFirma carries the company number only when the definition
    /// approves live writing; otherwise it is null.
    /// </summary>
    public LogoBaglantiAyari Baglanti(KapamaTanimi t) => new()
    {
        Kanal = "LObjects",
        SqlSunucu = new SqlConnectionStringBuilder(SqlBaglanti).DataSource,
        SqlVeritabani = new SqlConnectionStringBuilder(SqlBaglanti).InitialCatalog,
        SqlWindowsAuth = new SqlConnectionStringBuilder(SqlBaglanti).IntegratedSecurity,
        SqlKullanici = new SqlConnectionStringBuilder(SqlBaglanti).IntegratedSecurity ? "" : new SqlConnectionStringBuilder(SqlBaglanti).UserID,
        SqlParola = new SqlConnectionStringBuilder(SqlBaglanti).IntegratedSecurity ? "" : new SqlConnectionStringBuilder(SqlBaglanti).Password,
        Firma = t.Firma,
        Donem = t.Donem,
        LogoKullanici = LogoKullanici,
        LogoParola = LogoParola,
        LoginUzantisi = LoginUzantisi,
        WorkerYolu = WorkerYolu,
        CanliOnayFirma = t.CanliYazmaOnayliMi ? t.Firma : null,
    };

    /// <summary>
    /// The connection, password and license extension come from secret keys, and the license
    /// extension is stored under Logo.Lisansor. The user and worker path are plain text and default
    /// to "".
    /// </summary>
    public static async Task<LogoAyarlari> OkuAsync(AjanAyarlari a, CancellationToken ct = default) => new(
        (await a.SirAsync("Logo.Baglanti", ct)).Deger,
        await a.MetinAsync("Logo.Kullanici", "", ct),
        (await a.SirAsync("Logo.Parola", ct)).Deger,
        (await a.SirAsync("Logo.Lisansor", ct)).Deger,
        await a.MetinAsync("Logo.WorkerYolu", "", ct));

    public bool SqlHazir => !string.IsNullOrWhiteSpace(SqlBaglanti);

    /// <summary>Canli yazim icin gereken uc sey de dolu olmali: SQL, logo!objects kullanicisi, lisans uzantisi.</summary>
    public bool YazimHazir => SqlHazir && !string.IsNullOrWhiteSpace(LogoKullanici) && !string.IsNullOrWhiteSpace(LoginUzantisi);

    /// <summary>
    /// The password check uses IsNullOrEmpty, so a whitespace-only password is still stored,
    /// untrimmed. The license extension is trimmed before it is written. The user and worker path
    /// are always written, trimmed, even when empty.
    /// </summary>
    public async Task YazAsync(AjanAyarlari a, CancellationToken ct = default)
    {
        if (!string.IsNullOrWhiteSpace(SqlBaglanti))
        {
            await a.SirYazAsync("Logo.Baglanti", SqlBaglanti, ct);
        }

        await a.MetinYazAsync("Logo.Kullanici", LogoKullanici.Trim(), ct);
        if (!string.IsNullOrEmpty(LogoParola))
        {
            await a.SirYazAsync("Logo.Parola", LogoParola, ct);
        }

        if (!string.IsNullOrWhiteSpace(LoginUzantisi))
        {
            await a.SirYazAsync("Logo.Lisansor", LoginUzantisi.Trim(), ct);
        }

        await a.MetinYazAsync("Logo.WorkerYolu", WorkerYolu.Trim(), ct);
    }
}

/// <summary>
/// Discovers which companies and periods exist in the Logo database, and picks the period that
/// covers a given date.
/// </summary>
public static class LogoKesif
{
    public sealed record Firma(int No, string Ad, IReadOnlyList<Donem> Donemler);
    public sealed record Donem(int No, DateTime? Baslangic, DateTime? Bitis)
    {
        // "01 · 2026" — donem numarasi tek basina anlamsiz, yil da gerekli.
        public string Etiket => Baslangic is { } b ? $"{No:00} · {b:yyyy}" : $"{No:00}";
    }

    /// <summary>
    /// Firmalari ve her firmanin donemlerini (L_CAPIPERIOD'daki BEGDATE/ENDDATE ile)
    /// salt okunur baglantiyla okur.
    /// </summary>
    public static async Task<IReadOnlyList<Firma>> FirmalarAsync(string baglantiDizesi, CancellationToken ct)
    {
        // Forces a read-only intent and a 15-second connect timeout, whatever the given string
        // says.
        var b = new SqlConnectionStringBuilder(baglantiDizesi)
        {
            ApplicationIntent = ApplicationIntent.ReadOnly,
            ConnectTimeout = 15,
        };
        await using var con = new SqlConnection(b.ConnectionString);
        await con.OpenAsync(ct);

        // Convert.ToInt32 accepts any numeric column type for NR. A null company name becomes "".
        var firmalar = new List<(int,string)>();
        await using (var cmd = new SqlCommand("SELECT NR, NAME FROM dbo.L_CAPIFIRM ORDER BY NR", con))
        await using (var rd = await cmd.ExecuteReaderAsync(ct))
            while (await rd.ReadAsync(ct))
                firmalar.Add((Convert.ToInt32(rd.GetValue(0)), rd.IsDBNull(1) ? "" : rd.GetString(1).Trim()));

        var donemler = new List<(int,Donem)>();
        await using (var cmd = new SqlCommand("SELECT FIRMNR, NR, BEGDATE, ENDDATE FROM dbo.L_CAPIPERIOD ORDER BY FIRMNR, NR", con))
        await using (var rd = await cmd.ExecuteReaderAsync(ct))
            while (await rd.ReadAsync(ct))
                donemler.Add((Convert.ToInt32(rd.GetValue(0)),
                              new Donem(Convert.ToInt32(rd.GetValue(1)),
                                        rd.IsDBNull(2) ? null : rd.GetDateTime(2),
                                        rd.IsDBNull(3) ? null : rd.GetDateTime(3))));

        // Each company gets the periods whose FIRMNR matches, in NR order. A company without
        // periods gets an empty list.
        return firmalar
            .Select(f => new Firma(f.Item1, f.Item2,
                donemler.Where(d => d.Item1 == f.Item1).Select(d => d.Item2).ToList()))
            .ToList();
    }

    /// <summary>
    /// Tarihi kapsayan donemi verir; hicbiri kapsamiyorsa son donemi.
    /// </summary>
    public static Donem? TarihIcin(Firma f, DateOnly tarih)
    {
        // The date becomes midnight of that day. A period with a null start never matches, because
        // a lifted comparison with null is false. Example: periods 01 (2025-01-01 to 2025-12-31)
        // and 02 (2026-01-01, open end). 2027-03-05 picks 02; 2024-06-01 matches none and falls
        // back to 02. An empty list gives null.
        var t = tarih.ToDateTime(TimeOnly.MinValue);
        return f.Donemler.FirstOrDefault(d => d.Baslangic <= t && (d.Bitis == null || d.Bitis >= t))
            ?? f.Donemler.LastOrDefault();
    }
}
