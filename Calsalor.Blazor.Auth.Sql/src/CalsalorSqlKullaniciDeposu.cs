/*
 * Stores user records in the prefixed user table using plain ADO.NET. Every operation opens and
 * disposes its own connection through the schema helper, which creates the tables on first use.
 * Reads go through OkuAsync, which maps the columns in Kolonlar order onto a user object. Saves
 * use a single MERGE that updates a row by user name or inserts it if missing. Role, group and
 * resource lists are joined into comma-separated text when saved and split back when read.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace Calsalor.Blazor.Auth.Sql;

/// <summary>Kullanıcı kaydı deposu (MSSQL). Roller/Gruplar/Kaynaklar virgülle ayrılmış metin olarak saklanır
/// (.Ayir/.Birlestir). Yalnız ADO.NET. <c>onek</c> tablo adlarının önekidir.</summary>
public sealed class CalsalorSqlKullaniciDeposu : ICalsalorKullaniciDeposu
{
    private readonly Func<string> _baglanti;
    private readonly string _onek;
    private readonly string _tablo;
    /// <summary>
    /// This order must match the ordinals 0–14 read in OkuAsync and the VALUES order of the MERGE
    /// insert. Olusturuldu is not listed, so on insert it takes its column default.
    /// </summary>
    private const string Kolonlar =
        "KullaniciAdi, AdSoyad, Eposta, Telefon, ParolaOzeti, Roller, Gruplar, Kaynaklar, " +
        "AktifMi, ParolaDegismeli, HataliGirisSayisi, KilitBitisUtc, SonGirisUtc, SonHataliGirisUtc, DegisiklikUtc";

    public CalsalorSqlKullaniciDeposu(Func<string> baglanti, string onek)
    {
        _baglanti = baglanti;
        _onek = onek;
        _tablo = CalsalorSqlKimlikSemasi.Tablo(_onek, "KULLANICI");
    }

    /// <summary>
    /// Sorted by user name; an empty table gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<CalsalorKullanici>> ListeleAsync(CancellationToken ct = default) =>
        await OkuAsync($"SELECT {Kolonlar} FROM dbo.[{_tablo}] ORDER BY KullaniciAdi", null, ct);

    public async Task<CalsalorKullanici?> BulAsync(string kullaniciAdi, CancellationToken ct = default) =>
        (await OkuAsync($"SELECT {Kolonlar} FROM dbo.[{_tablo}] WHERE KullaniciAdi=@p", kullaniciAdi?.Trim() ?? "", ct)).FirstOrDefault();

    /// <summary>
    /// A blank address returns null without a query. Users with an empty Eposta are excluded, and
    /// since the Eposta index is not unique, TOP (1) with ORDER BY returns the alphabetically first
    /// user who shares the address.
    /// </summary>
    public async Task<CalsalorKullanici?> EpostaIleBulAsync(string eposta, CancellationToken ct = default) =>
        string.IsNullOrWhiteSpace(eposta) ? null
        : (await OkuAsync($"SELECT TOP (1) {Kolonlar} FROM dbo.[{_tablo}] WHERE Eposta=@p AND Eposta<>N'' ORDER BY KullaniciAdi", eposta.Trim(), ct)).FirstOrDefault();

    public async Task KaydetAsync(CalsalorKullanici k, CancellationToken ct = default)
    {
        await using var cn = await CalsalorSqlKimlikSemasi.AcAsync(_baglanti(), _onek, ct);
        // HOLDLOCK keeps the key range locked for the whole MERGE, so two concurrent saves of the
        // same new name cannot both take the insert branch. On update, Olusturuldu is left
        // untouched.
        var sql = $@"MERGE dbo.[{_tablo}] WITH (HOLDLOCK) AS h
USING (SELECT @ad AS KullaniciAdi) AS s ON h.KullaniciAdi = s.KullaniciAdi
WHEN MATCHED THEN UPDATE SET AdSoyad=@adsoyad, Eposta=@eposta, Telefon=@tel, ParolaOzeti=@ozet, Roller=@roller,
  Gruplar=@gruplar, Kaynaklar=@kaynaklar, AktifMi=@aktif, ParolaDegismeli=@degismeli, HataliGirisSayisi=@hatali,
  KilitBitisUtc=@kilit, SonGirisUtc=@songiris, SonHataliGirisUtc=@sonhatali, DegisiklikUtc=@degisiklik
WHEN NOT MATCHED THEN INSERT ({Kolonlar})
  VALUES (@ad, @adsoyad, @eposta, @tel, @ozet, @roller, @gruplar, @kaynaklar, @aktif, @degismeli, @hatali, @kilit, @songiris, @sonhatali, @degisiklik);";
        await using var cmd = new SqlCommand(sql, cn);
        var p = cmd.Parameters;
        // The trimmed name is the key, so " ali " and "ali" refer to the same row.
        p.AddWithValue("@ad", k.KullaniciAdi.Trim());
        // Null strings are stored as "" because these columns are NOT NULL.
        p.AddWithValue("@adsoyad", k.AdSoyad ?? "");
        p.AddWithValue("@eposta", k.Eposta ?? "");
        p.AddWithValue("@tel", k.Telefon ?? "");
        p.AddWithValue("@ozet", k.ParolaOzeti ?? "");
        p.AddWithValue("@roller", Birlestir(k.Roller));
        p.AddWithValue("@gruplar", Birlestir(k.Gruplar));
        p.AddWithValue("@kaynaklar", Birlestir(k.Kaynaklar));
        p.AddWithValue("@aktif", k.AktifMi);
        p.AddWithValue("@degismeli", k.ParolaDegismeli);
        p.AddWithValue("@hatali", k.HataliGirisSayisi);
        // Nullable times are given an explicit type, and null is sent as DBNull.
        p.Add("@kilit", SqlDbType.DateTimeOffset).Value = (object?)k.KilitBitisUtc ?? DBNull.Value;
        p.Add("@songiris", SqlDbType.DateTimeOffset).Value = (object?)k.SonGirisUtc ?? DBNull.Value;
        p.Add("@sonhatali", SqlDbType.DateTimeOffset).Value = (object?)k.SonHataliGirisUtc ?? DBNull.Value;
        // The change time comes from the caller; the column default never applies because the
        // column is in the insert list.
        p.Add("@degisiklik", SqlDbType.DateTimeOffset).Value = k.DegisiklikUtc;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Deleting a name that does not exist affects no rows and raises no error.
    /// </summary>
    public async Task SilAsync(string kullaniciAdi, CancellationToken ct = default)
    {
        await using var cn = await CalsalorSqlKimlikSemasi.AcAsync(_baglanti(), _onek, ct);
        await using var cmd = new SqlCommand($"DELETE dbo.[{_tablo}] WHERE KullaniciAdi=@p", cn);
        cmd.Parameters.AddWithValue("@p", kullaniciAdi.Trim());
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// The whole result set is buffered into a list before the connection is disposed.
    /// </summary>
    private async Task<List<CalsalorKullanici>> OkuAsync(string sql, string? p, CancellationToken ct)
    {
        await using var cn = await CalsalorSqlKimlikSemasi.AcAsync(_baglanti(), _onek, ct);
        await using var cmd = new SqlCommand(sql, cn);
        if (p != null) cmd.Parameters.AddWithValue("@p", p);
        var liste = new List<CalsalorKullanici>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            liste.Add(new CalsalorKullanici
            {
                KullaniciAdi = r.GetString(0),
                AdSoyad = r.GetString(1),
                Eposta = r.GetString(2),
                Telefon = r.GetString(3),
                ParolaOzeti = r.GetString(4),
                Roller = Ayir(r.GetString(5)),
                Gruplar = Ayir(r.GetString(6)),
                Kaynaklar = Ayir(r.GetString(7)),
                AktifMi = r.GetBoolean(8),
                ParolaDegismeli = r.GetBoolean(9),
                HataliGirisSayisi = r.GetInt32(10),
                KilitBitisUtc = r.IsDBNull(11) ? null : r.GetDateTimeOffset(11),
                SonGirisUtc = r.IsDBNull(12) ? null : r.GetDateTimeOffset(12),
                SonHataliGirisUtc = r.IsDBNull(13) ? null : r.GetDateTimeOffset(13),
                DegisiklikUtc = r.GetDateTimeOffset(14),
            });
        }
        return liste;
    }

    /// <summary>
    /// A null list gives "". Items are trimmed and blanks dropped, so [" a", "", "b "] becomes
    /// "a,b". An item that itself contains a comma comes back as two entries when read.
    /// </summary>
    private static string Birlestir(IEnumerable<string>? l) =>
        string.Join(',', (l ?? Array.Empty<string>()).Select(x => x.Trim()).Where(x => x.Length > 0));
    /// <summary>
    /// "" gives an empty list, and "a, ,b" gives ["a", "b"].
    /// </summary>
    private static List<string> Ayir(string s) => s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}
