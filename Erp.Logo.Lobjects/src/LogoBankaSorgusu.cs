/*
 * Runs read-only checks and lookups for Logo bank slips against one firm's tables, with
 * period-specific tables chosen by the donem argument. KuruCalistirAsync starts from the messages
 * returned by LogoBankaKurallari.Denetle. It then adds database findings about the bank account,
 * the customer accounts and a duplicate slip number, and the preview is valid only if no message
 * remains. FisAsync reads one slip header by number and type, then loads its lines using the
 * header's LOGICALREF. Each call opens its own connection through Baglanti and builds
 * parameterized commands through Komut, and table names come from LogoBankaTablo.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace Erp.Logo.Lobjects;

/// <summary>
/// Holds only the connection string and firm number, and keeps no connection open between calls.
/// </summary>
public sealed class LogoBankaSorgusu
{
    private readonly string _baglantiDizesi;
    private readonly int _firma;

    public LogoBankaSorgusu(string baglantiDizesi, int firma)
    {
        _baglantiDizesi = baglantiDizesi;
        _firma = firma;
    }

    private SqlConnection Baglanti()
    {
        // The copied connection string is marked read-only and its connect timeout is capped at 15
        // seconds; for example 30 becomes 15, while 5 stays 5.
        var b = new SqlConnectionStringBuilder(_baglantiDizesi) { ApplicationIntent = ApplicationIntent.ReadOnly };
        if (b.ConnectTimeout > 15)
        {
            b.ConnectTimeout = 15;
        }

        return new SqlConnection(b.ConnectionString);
    }

    /// <summary>
    /// Küçük önizleme kontrolü: karttaki hesap var mı, cariler Logo'da var mı, fiş numarası önceden
    /// kullanılmış mı.
    /// </summary>
    public async Task<LogoBankaOnizleme> KuruCalistirAsync(LogoBankaFisi f, int donem, CancellationToken ct = default)
    {
        // The rule messages are copied into a mutable list so the database checks below can append
        // to it.
        var hatalar = LogoBankaKurallari.Denetle(f).ToList();
        string? bankaAdi = null;
        int? mevcut = null;
        await using var baglanti = Baglanti();
        await baglanti.OpenAsync(ct);

        // A blank bank account code skips the lookup entirely, so it adds no message here.
        if (!string.IsNullOrWhiteSpace(f.BankaHesapKodu))
        {
            await using var bh = Komut(baglanti,
                $"SELECT TOP 1 DEFINITION_, ACTIVE, CURRENCY FROM {LogoBankaTablo.BankaHesap(_firma)} WHERE CODE = @k",
                ("@k", f.BankaHesapKodu.Trim()));
            await using var dr = await bh.ExecuteReaderAsync(ct);
            if (await dr.ReadAsync(ct))
            {
                bankaAdi = dr.IsDBNull(0) ? null : dr.GetString(0);
                // A nonzero ACTIVE value is reported as passive.
                if (Convert.ToInt32(dr.GetValue(1), CultureInfo.InvariantCulture) != 0)
                {
                    hatalar.Add($"Banka hesabı {f.BankaHesapKodu.Trim()} Logo'da pasif.");
                }
                var para = Convert.ToInt32(dr.GetValue(2), CultureInfo.InvariantCulture);
                // Any CURRENCY value other than 0 or 160 adds an error.
                if (para != 0 && para != 160)
                {
                    hatalar.Add($"Banka hesabı {f.BankaHesapKodu.Trim()} dövizli — yalnız TL hesap.");
                }
            }
            else
            {
                hatalar.Add($"Banka hesabı Logo'da yok: {f.BankaHesapKodu.Trim()}.");
            }
        }

        // Codes are trimmed and empty ones dropped, then deduplicated case-insensitively, so "C01"
        // and "c01 " are queried once.
        foreach (var kod in f.Satirlar.Select(s => s.CariKodu?.Trim()).Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            await using var k = Komut(baglanti,
                $"SELECT TOP 1 ACTIVE FROM {LogoBankaTablo.Cari(_firma)} WHERE CODE = @k",
                ("@k", kod!));
            var bulunan = await k.ExecuteScalarAsync(ct);
            // A missing row gives null and a NULL ACTIVE column gives DBNull; both are reported as
            // a missing account.
            if (bulunan is null || bulunan is DBNull)
            {
                hatalar.Add($"Cari Logo'da yok: {kod}.");
                continue;
            }
            if (Convert.ToInt32(bulunan, CultureInfo.InvariantCulture) != 0)
            {
                hatalar.Add($"Cari {kod} Logo'da pasif.");
            }
        }

        // Fiş numarası dolu verildiyse ve aynı numara varsa uyarı ver.
        var numara = f.Numara;
        // The duplicate check runs only for a non-blank number that is not "~" after trimming.
        if (!string.IsNullOrWhiteSpace(numara) && numara.Trim() != "~")
        {
            // The match requires the same number and the same TRCODE, and the newest LOGICALREF is
            // kept as mevcut.
            await using var k = Komut(baglanti,
                $"SELECT TOP 1 LOGICALREF FROM {LogoBankaTablo.Fis(_firma, donem)} WHERE FICHENO = @k AND TRCODE = @t ORDER BY LOGICALREF DESC",
                ("@k", numara.Trim()),
                ("@t", f.Tur));
            var s = await k.ExecuteScalarAsync(ct);
            if (s is not null && s is not DBNull)
            {
                mevcut = Convert.ToInt32(s, CultureInfo.InvariantCulture);
                hatalar.Add($"Aynı numaralı banka fişi Logo'da zaten var: {numara.Trim()}.");
            }
        }
        // The total and line count are passed through from the input slip, not read from the
        // database.
        return new LogoBankaOnizleme(hatalar.Count == 0, hatalar, bankaAdi, f.Toplam, f.Satirlar.Count, mevcut);
    }

    /// <summary>Banka fişini numarasıyla geri okur.</summary>
    public async Task<LogoBankaFisBilgisi> FisAsync(string numara, int donem, int tur = LogoBankaFisTuru.GonderilenHavale, CancellationToken ct = default)
    {
        await using var baglanti = Baglanti();
        await baglanti.OpenAsync(ct);

        int logicalRef;
        string? fisNumarasi;
        DateOnly? tarih;
        int fisTuru;
        bool iptal;
        decimal toplam;
        // This takes the newest header with this number and type. The reader lives in its own
        // block so it is closed before the line query reuses the connection. Without MARS,
        // SqlClient allows only one open reader per connection.
        await using (var kf = Komut(baglanti,
            $"SELECT TOP 1 LOGICALREF, FICHENO, DATE_, TRCODE, CANCELLED, CREDITTOT FROM {LogoBankaTablo.Fis(_firma, donem)} WHERE FICHENO = @n AND TRCODE = @t ORDER BY LOGICALREF DESC",
            ("@n", numara.Trim()),
            ("@t", tur)))
        {
            await using var fr = await kf.ExecuteReaderAsync(ct);
            if (!await fr.ReadAsync(ct))
            {
                // If no header row is found, the method returns LogoBankaFisBilgisi.Yok without
                // running the line query.
                return LogoBankaFisBilgisi.Yok;
            }
            logicalRef = Convert.ToInt32(fr.GetValue(0), CultureInfo.InvariantCulture);
            // TrimEnd strips trailing padding from the stored slip number.
            fisNumarasi = fr.IsDBNull(1) ? null : fr.GetString(1).TrimEnd();
            tarih = fr.IsDBNull(2) ? null : DateOnly.FromDateTime(fr.GetDateTime(2));
            fisTuru = Convert.ToInt32(fr.GetValue(3), CultureInfo.InvariantCulture);
            // Only a CANCELLED value of exactly 1 counts as cancelled.
            iptal = Convert.ToInt32(fr.GetValue(4), CultureInfo.InvariantCulture) == 1;
            toplam = fr.IsDBNull(5) ? 0m : Convert.ToDecimal(fr.GetValue(5), CultureInfo.InvariantCulture);
        }

        var satirlar = new List<LogoBankaFisSatirBilgisi>();
        string? cekBilgisi = null;
        var cekTablo = LogoBankaTablo.CariSatir(_firma, donem);
        // The two subqueries read TRCODE and SIGN from the first row in the customer line table
        // with MODULENR 7 whose SOURCEFREF is this line. The bank account code comes from a left
        // join, so lines without an account still appear.
        await using var ks = Komut(baglanti, $"""
SELECT L.LOGICALREF, CL.CODE, L.AMOUNT, L.TRANSTYPE, L.TRCODE, L.SIGN, L.IBAN, L.TRANSDUEDATE, L.LINEEXP, L.DOCODE,
       (SELECT TOP 1 X.TRCODE FROM {cekTablo} X WHERE X.MODULENR = 7 AND X.SOURCEFREF = L.LOGICALREF),
       (SELECT TOP 1 X.SIGN FROM {cekTablo} X WHERE X.MODULENR = 7 AND X.SOURCEFREF = L.LOGICALREF), BA.CODE
FROM {LogoBankaTablo.Satir(_firma, donem)} L
LEFT OUTER JOIN {LogoBankaTablo.Cari(_firma)} CL ON CL.LOGICALREF = L.CLIENTREF
LEFT OUTER JOIN {LogoBankaTablo.BankaHesap(_firma)} BA ON BA.LOGICALREF = L.BNACCREF
WHERE L.SOURCEFREF = @r ORDER BY L.LINENR, L.LOGICALREF
""", ("@r", logicalRef));
        await using var dr = await ks.ExecuteReaderAsync(ct);
        while (await dr.ReadAsync(ct))
        {
            // ??= keeps the first non-null bank account code found across the lines.
            cekBilgisi ??= dr.IsDBNull(12) ? null : dr.GetString(12);
            satirlar.Add(new LogoBankaFisSatirBilgisi(
                Convert.ToInt32(dr.GetValue(0), CultureInfo.InvariantCulture),
                dr.IsDBNull(1) ? null : dr.GetString(1),
                Convert.ToDecimal(dr.GetValue(2), CultureInfo.InvariantCulture),
                Convert.ToInt32(dr.GetValue(3), CultureInfo.InvariantCulture),
                Convert.ToInt32(dr.GetValue(4), CultureInfo.InvariantCulture),
                Convert.ToInt32(dr.GetValue(5), CultureInfo.InvariantCulture),
                dr.IsDBNull(6) ? null : dr.GetString(6),
                dr.IsDBNull(7) ? null : DateOnly.FromDateTime(dr.GetDateTime(7)),
                dr.IsDBNull(8) ? null : dr.GetString(8),
                dr.IsDBNull(9) ? null : dr.GetString(9),
                dr.IsDBNull(10) ? 0 : Convert.ToInt32(dr.GetValue(10), CultureInfo.InvariantCulture),
                dr.IsDBNull(11) ? -1 : Convert.ToInt32(dr.GetValue(11), CultureInfo.InvariantCulture)));
        }
        // This counts the lines whose CariIsaret is zero or greater.
        var cari = satirlar.Count(s => s.CariIsaret >= 0);
        return new LogoBankaFisBilgisi(true, logicalRef, fisNumarasi, tarih, fisTuru, iptal, toplam,
            satirlar.Count, cari, cekBilgisi, satirlar);
    }

    /// <summary>
    /// String values become VarChar parameters of size 64, and other values keep the type inferred
    /// by SqlParameter. The returned command is disposed by the caller.
    /// </summary>
    private static SqlCommand Komut(SqlConnection baglanti, string sql, params (string Ad, object Deger)[] parametreler)
    {
        var komut = new SqlCommand(sql, baglanti);
        foreach (var (ad, deger) in parametreler)
        {
            komut.Parameters.Add(deger is string metin
                ? new SqlParameter(ad, SqlDbType.VarChar, 64) { Value = metin }
                : new SqlParameter(ad, deger));
        }

        return komut;
    }
}
