using System.Globalization;
using System.Text;
using Microsoft.Data.SqlClient;

namespace Erp.Logo.Lobjects;

/// <summary>
/// Logo'dan mevcut cari KODLARINI <b>salt-okunur</b> okuma.
/// </summary>
/// <remarks>
/// Önek parametreyle verilir (<c>WHERE CODE LIKE @o + '%'</c>); tek sorguda okunan kod
/// sayısı <see cref="AzamiKod"/> ile sınırlıdır.
/// </remarks>
public sealed class LogoCariKodSorgusu
{
    // Tek sorguda okunacak azami kod sayısı.
    public const int AzamiKod = 5000;

    private readonly string _baglantiDizesi;
    private readonly int _firma;

    public LogoCariKodSorgusu(string baglantiDizesi, int firma)
    {
        _baglantiDizesi = baglantiDizesi;
        _firma = firma;
    }

    /// <summary>
    /// The table name comes from the company number and is concatenated into SQL, so it is not
    /// parameterised.
    /// </summary>
    private string Tablo => LogoTablo.Cari(_firma);

    // Salt-okunur niyetle açılır; bağlantı zaman aşımı en çok 15 sn.
    private SqlConnection Baglanti()
    {
        // Keeps every other setting from the given string and forces read-only intent.
        var b = new SqlConnectionStringBuilder(_baglantiDizesi)
        {
            ApplicationIntent = ApplicationIntent.ReadOnly,
        };
        // Caps only longer timeouts. A shorter configured timeout is kept.
        if (b.ConnectTimeout > 15) b.ConnectTimeout = 15;
        return new SqlConnection(b.ConnectionString);
    }

    /// <summary>
    /// Verilen önekle başlayan cari kodları (en çok <see cref="AzamiKod"/> adet).
    /// </summary>
    public async Task<IReadOnlyList<string>> KodlarAsync(string onEk, CancellationToken ct = default)
    {
        await using var c = Baglanti();
        await c.OpenAsync(ct);

        var tpl = new System.Text.StringBuilder();
        // When more than 5000 codes share the prefix, the longest and highest are kept, as in
        // LogoStokSorgusu.
        tpl.Append("SELECT TOP ")
           .Append(AzamiKod)
           .Append(" CODE FROM ").Append(Tablo)
           .Append(" WHERE CODE LIKE @o + '%'")
           .Append(" ORDER BY LEN(CODE) DESC, CODE DESC");
        await using var cmd = new SqlCommand(tpl.ToString(), c);
        return await CekAsync(cmd, onEk, ct);
    }

    private static async Task<IReadOnlyList<string>> CekAsync(
        SqlCommand cmd, string onEk, CancellationToken ct)
    {
        // The prefix is LIKE-escaped so wildcard characters in it match literally. The parameter
        // is limited to 60 characters.
        cmd.Parameters.Add(new SqlParameter("@o", System.Data.SqlDbType.VarChar, 60) { Value = LogoKodu.LikeKacis(onEk) });

        var kodlar = new List<string>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // NULL codes are skipped, so the list can be shorter than the rows read.
        while (await r.ReadAsync(ct))
            if (!r.IsDBNull(0)) kodlar.Add(r.GetString(0));
        return kodlar;
    }

    public async Task<bool> VarMiAsync(string kod, CancellationToken ct = default)
    {
        await using var c = Baglanti();
        await c.OpenAsync(ct);
        await using var cmd = new SqlCommand("SELECT COUNT(*) FROM " + Tablo + " WHERE CODE = @k", c);
        // Codes longer than 17 characters do not fit the parameter size.
        cmd.Parameters.Add(new SqlParameter("@k", System.Data.SqlDbType.VarChar, LogoKodu.CariAzamiUzunluk) { Value = kod });
        var deger = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(deger, System.Globalization.CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// The highest sequence is computed only from the first 5000 matching codes.
    /// </summary>
    public async Task<long?> EnBuyukSiraAsync(string onEk, int? hane, string? sonek, CancellationToken ct = default) =>
        LogoKodu.EnBuyukSira(await KodlarAsync(onEk, ct), onEk, hane, sonek);
}
