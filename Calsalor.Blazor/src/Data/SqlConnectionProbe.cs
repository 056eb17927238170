using System.Diagnostics;
using Microsoft.Data.SqlClient;

namespace Calsalor.Blazor.Data;

/// <summary>Bağlantı sınamasının sonucu: başarılı mı, kullanıcıya gösterilecek ileti ve sunucu sürümü.</summary>
public sealed record CalsalorConnectionTestResult(bool Ok, string Message, string? ServerVersion = null);

/// <summary>Girilen parçalarla SQL Server'a bağlanıp sınar ve veritabanlarını listeler.</summary>
public static class SqlConnectionProbe
{
    /// <summary>Sınama ve listelemede bağlantı için beklenen en uzun süre (saniye).</summary>
    public const int ZamanAsimi = 8;

    /// <summary>Veritabanı seçilmeden listeleme yapılabilsin diye bağlantıyı <c>master</c>'a çevirir.</summary>
    public static SqlConnectionParts ForDiscovery(SqlConnectionParts p) => p with { Database = "master" };

    /// <summary>Bağlantıyı açar; hata olursa iletisini döndürür (atmaz).</summary>
    public static async Task<CalsalorConnectionTestResult> TestAsync(SqlConnectionParts p, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(p.Server)) return new(false, "Sunucu adı boş.");
        var sure = Stopwatch.StartNew();
        try
        {
            await using var c = new SqlConnection(Dize(p));
            await c.OpenAsync(ct);
            return new(true, $"Bağlantı başarılı ({sure.ElapsedMilliseconds} ms).", c.ServerVersion);
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException or ArgumentException)
        {
            return new(false, ex.Message);
        }
    }

    /// <summary>Kullanıcı veritabanlarının adlarını (sistem veritabanları hariç) alfabetik döndürür.</summary>
    public static async Task<IReadOnlyList<string>> ListDatabasesAsync(SqlConnectionParts p, CancellationToken ct)
    {
        await using var c = new SqlConnection(Dize(p));
        await c.OpenAsync(ct);
        await using var k = c.CreateCommand();
        k.CommandText = "SELECT name FROM sys.databases WHERE database_id > 4 ORDER BY name";
        var adlar = new List<string>();
        await using var o = await k.ExecuteReaderAsync(ct);
        while (await o.ReadAsync(ct)) adlar.Add(o.GetString(0));
        return adlar;
    }

    private static string Dize(SqlConnectionParts p)
        => new SqlConnectionStringBuilder(ConnectionStringBuilder.Compose(p)) { ConnectTimeout = ZamanAsimi }.ConnectionString;
}
