using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace Erp.Logo.Lobjects;

/// <summary>
/// Logo veritabanından <b>salt okunur, tek seferlik</b> stok sorguları. Her çağrı
/// kendi ayrı <c>SqlConnection</c>'ını açar ve kapatır.
/// </summary>
public sealed class LogoStokSorgusu
{
    private readonly string _baglantiDizesi;
    private readonly int _firma;

    /// <summary>Bir önek için döndürülen en üst kayıt sayısı.</summary>
    public const int AzamiKod = 5000;

    /// <param name="baglantiDizesi">Logo SQL bağlantı dizesi.</param>
    /// <param name="firma">Logo firma numarası.</param>
    public LogoStokSorgusu(string baglantiDizesi, int firma)
    {
        _baglantiDizesi = baglantiDizesi;
        _firma = firma;
    }

    private SqlConnection Baglanti()
    {
        // Yalnız okunacak; bağlantı zaman aşımı en çok 15 saniye.
        var sb = new SqlConnectionStringBuilder(_baglantiDizesi)
        {
            ApplicationIntent = ApplicationIntent.ReadOnly
        };
        // Caps the connect timeout at 15 seconds but leaves a shorter configured value as it is. A
        // dize with Connect Timeout=30 becomes 15, and one with 5 stays 5.
        if (sb.ConnectTimeout > 15)
        {
            sb.ConnectTimeout = 15;
        }

        return new SqlConnection(sb.ConnectionString);
    }

    /// <summary>Verilen stok kodu var mı.</summary>
    public async Task<bool> VarMiAsync(string kod, CancellationToken ct = default)
    {
        await using var cn = Baglanti();
        await cn.OpenAsync(ct);
        await using var cmd = new SqlCommand(
            $"SELECT COUNT(*) FROM {LogoStokTablo.Stok(_firma)} WHERE CODE = @k", cn);
        // The code column is matched as varchar(25), so a longer kod is truncated by the
        // parameter, not rejected.
        cmd.Parameters.Add(new SqlParameter("@k", SqlDbType.VarChar, LogoStokKurallari.KodAzamiUzunluk) { Value = kod });

        var sayi = await cmd.ExecuteScalarAsync(ct);
        // COUNT(*) is never NULL, so the conversion always succeeds, and zero rows give false.
        return Convert.ToInt32(sayi, CultureInfo.InvariantCulture) > 0;
    }

    /// <summary><c>LIKE önek + '%'</c> + TOP — verilen önekle başlayan ham kodlar.</summary>
    public async Task<IReadOnlyList<string>> KodlarAsync(string onEk, CancellationToken ct = default)
    {
        await using var cn = Baglanti();
        await cn.OpenAsync(ct);
        await using var cmd = new SqlCommand(
            $"SELECT TOP {AzamiKod} CODE FROM {LogoStokTablo.Stok(_firma)} WHERE CODE LIKE @o + '%' " +
            "ORDER BY LEN(CODE) DESC, CODE DESC", cn);
        // LikeKacis escapes the prefix so that its own % or _ are not read as wildcards. The 25+35
        // length leaves room for the added escape characters.
        cmd.Parameters.Add(new SqlParameter("@o", SqlDbType.VarChar, 25 + 35) { Value = LogoKodu.LikeKacis(onEk) });

        var liste = new List<string>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // NULL codes are skipped, so the list holds fewer than AzamiKod entries when some rows
            // have no code.
            if (!r.IsDBNull(0))
            {
                liste.Add(r.GetString(0));
            }
        }

        return liste;
    }

    /// <summary>
    /// Önekli kodları <see cref="KodlarAsync"/> ile okur ve aralarındaki en büyük sırayı
    /// <see cref="LogoKodu.EnBuyukSira"/> ile hesaplar.
    /// </summary>
    public async Task<long?> EnBuyukSiraAsync(string onEk, int? hane, string sonek, CancellationToken ct = default)
        => LogoKodu.EnBuyukSira(await KodlarAsync(onEk, ct), onEk, hane, sonek);

    /// <summary>
    /// Verilen barkodun hangi Logo stok kodunda olduğunu bulur; yoksa null.
    /// </summary>
    public async Task<string?> BarkodSahibiAsync(string barkod, CancellationToken ct = default)
    {
        await using var cn = Baglanti();
        await cn.OpenAsync(ct);
        await using var cmd = new SqlCommand(
            $"SELECT TOP 1 I.CODE FROM {LogoStokTablo.Barkod(_firma)} B JOIN {LogoStokTablo.Stok(_firma)} I " +
            "ON I.LOGICALREF = B.ITEMREF WHERE B.BARCODE = @b", cn);
        // Accepts barcodes up to 101 characters. TOP 1 without ORDER BY means that if one barcode
        // is on several items, which code comes back is not defined.
        cmd.Parameters.Add(new SqlParameter("@b", SqlDbType.VarChar, 13 + 88) { Value = barkod });

        var nesne = await cmd.ExecuteScalarAsync(ct);
        // A NULL code and no matching row both give null here.
        return nesne as string;
    }

}
