/*
 * Dry-run check of a general-ledger voucher before it is sent. It collects rule errors from
 * LogoMuhasebeKurallari and the account, cost-centre and project codes that have no row in the
 * company's Logo tables. LogoMuhasebeSorgusu opens a new read-intent SQL connection for each
 * public call. KuruCalistirAsync reuses one connection for all three code lookups through
 * EksikAsync. LogoMuhasebeKuruSonuc treats the voucher as writable only when all four lists are
 * empty. FisVarMiAsync separately reports whether a voucher number exists in a period and whether
 * it is cancelled.
 */
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace Erp.Logo.Lobjects;

/// <summary>
/// Muhasebe fişinin LOBJECTS'e gönderilmeden önceki kuru denetim sonucu.
/// </summary>
public sealed record LogoMuhasebeKuruSonuc(
    IReadOnlyList<string> Hatalar,
    IReadOnlyList<string> EksikHesaplar,
    IReadOnlyList<string> EksikMasrafMerkezleri,
    IReadOnlyList<string> EksikProjeler,
    bool LogoDenetlendi)
{
    /// <summary>
    /// Hata ve eksik kod yoksa fiş yazılabilir.
    /// </summary>
    public bool Yazilabilir => Hatalar.Count == 0 && EksikHesaplar.Count == 0
        && EksikMasrafMerkezleri.Count == 0 && EksikProjeler.Count == 0;
}

/// <summary>
/// Logo SQL veritabanını salt-okunur bağlantıyla sorgular: eksik hesap/masraf merkezi/proje
/// kodları ve aynı numaralı fiş. Yazmaz.
/// </summary>
public sealed class LogoMuhasebeSorgusu
{
    private readonly string baglantiDizesi;
    /// <summary>
    /// The company number is used to build every table name queried here.
    /// </summary>
    private readonly int firma;

    public LogoMuhasebeSorgusu(string baglantiDizesi, int firma) =>
        (this.baglantiDizesi, this.firma) = (baglantiDizesi, firma);

    /// <summary>
    /// Each call builds a fresh connection with read-only application intent.
    /// </summary>
    private SqlConnection Baglanti()
    {
        SqlConnectionStringBuilder b = new(this.baglantiDizesi)
        {
            ApplicationIntent = ApplicationIntent.ReadOnly,
        };
        // A connect timeout above 15 seconds is cut to 15, while a smaller configured value is
        // kept.
        if (b.ConnectTimeout > 15)
        {
            b.ConnectTimeout = 15;
        }

        return new SqlConnection(b.ConnectionString.ToString());
    }

    /// <summary>Fişi kurallarla denetler ve kullandığı kodların Logo'da olup olmadığını tek bağlantıyla sorgular.</summary>
    public async Task<LogoMuhasebeKuruSonuc> KuruCalistirAsync(
        LogoMuhasebeFisi fis, CancellationToken ct = default)
    {
        // Rule errors do not stop the database lookups, so both kinds of problem are returned
        // together.
        IReadOnlyList<string> hatalar = LogoMuhasebeKurallari.Denetle(fis);
        (IReadOnlySet<string> hes, IReadOnlySet<string> mm, IReadOnlySet<string> prj) =
            LogoMuhasebeKurallari.Kodlar(fis);

        await using SqlConnection b = this.Baglanti();
        await b.OpenAsync(ct);
        IReadOnlyList<string> h = hatalar;
        // The three lookups run one after another on the same open connection.
        IReadOnlyList<string> eh = await EksikAsync(b, LogoMuhasebeTablo.Hesap(this.firma), hes, ct);
        IReadOnlyList<string> emm = await EksikAsync(b, LogoMuhasebeTablo.MasrafMerkezi(this.firma), mm, ct);
        IReadOnlyList<string> ep = await EksikAsync(b, LogoMuhasebeTablo.Proje(this.firma), prj, ct);
        // LogoDenetlendi is always true on this path, because the database was queried.
        return new LogoMuhasebeKuruSonuc(h, eh, emm, ep, true);
    }

    /// <summary>Belirli bir Logo tablosunda olmayan kodları döndürür (salt-okunur `SELECT COUNT(*)`).</summary>
    public async Task<IReadOnlyList<string>> EksikKodlarAsync(string tablo, IEnumerable<string> kodlar,
        CancellationToken ct = default)
    {
        await using SqlConnection b = this.Baglanti();
        await b.OpenAsync(ct);
        // Aynı kod bir kez sorgulanır; büyük/küçük harf farkı yok sayılır.
        HashSet<string> essiz = kodlar.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return await EksikAsync(b, tablo, essiz, ct);
    }

    private static async Task<IReadOnlyList<string>> EksikAsync(
        SqlConnection b, string tablo, IReadOnlySet<string> kodlar, CancellationToken ct)
    {
        // The table name is put straight into the SQL text, so it must contain only letters,
        // digits, underscore and dot. An empty code set skips this check and returns an empty list
        // without querying.
        if (kodlar.Count > 0 && !Regex.IsMatch(tablo, "^[A-Za-z0-9_.]+$"))
        {
            throw new ArgumentException("Geçersiz tablo adı.", nameof(tablo));
        }

        List<string> eksik = [];
        // Codes are sorted ordinally, so the missing list comes out in a stable order.
        foreach (string k in kodlar.Order(StringComparer.Ordinal))
        {
            // One COUNT query is sent per code. The code is bound as a varchar(100) parameter, not
            // inserted into the text.
            await using SqlCommand c = new($"SELECT COUNT(*) FROM {tablo} WHERE CODE = @k", b);
            c.Parameters.Add(new SqlParameter("@k", SqlDbType.VarChar, 100) { Value = k });
            // A count of zero means the code has no row in the table, so it is reported as
            // missing.
            if (Convert.ToInt32(await c.ExecuteScalarAsync(ct), System.Globalization.CultureInfo.InvariantCulture) == 0)
            {
                eksik.Add(k);
            }
        }

        return eksik;
    }

    /// <summary>Dönemde bu numaralı fiş var mı, varsa iptal mi.</summary>
    public async Task<(bool Var, bool Iptal)> FisVarMiAsync(
        string numara, int donem, CancellationToken ct = default)
    {
        await using SqlConnection b = this.Baglanti();
        await b.OpenAsync(ct);
        // LogoMuhasebeTablo.Fis throws for a period outside 1–99, and this happens after the
        // connection is already open.
        await using SqlCommand c = new(
            $"SELECT TOP 1 CANCELLED FROM {LogoMuhasebeTablo.Fis(this.firma, donem)} WHERE FICHENO = @n", b);
        c.Parameters.Add(new SqlParameter("@n", SqlDbType.VarChar, 33) { Value = numara });
        object? deger = await c.ExecuteScalarAsync(ct);
        // Both a missing row and a null CANCELLED value give (false, false). Any non-zero
        // CANCELLED counts as cancelled.
        return deger is null or DBNull
            ? (false, false)
            : (true, Convert.ToInt32(deger, System.Globalization.CultureInfo.InvariantCulture) != 0);
    }
}
