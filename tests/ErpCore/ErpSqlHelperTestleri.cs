/*
 * Exercises ErpSqlHelper against a database that each HazirlaAsync call creates, holding one table
 * T with three rows, one of them with a NULL name. The setup connection is disposed before the
 * helper is built, so the helper works only from the connection string held by
 * SqlServerConnectionFactory.
 */
using System.Data;
using BorcTakip.Tests.Ortak;
using ERP.Core.Data;
using ERP.Providers.Lobjects.Data;
using Microsoft.Data.SqlClient;
using Xunit;

namespace BorcTakip.Tests.ErpCore;

public class ErpSqlHelperTestleri(SqlSunucuFixture sunucu) : IClassFixture<SqlSunucuFixture>
{
    private async Task<ErpSqlHelper> HazirlaAsync()
    {
        var dize = sunucu.YeniVeritabani("Helper");
        await using (var baglanti = new SqlConnection(dize))
        {
            await baglanti.OpenAsync();
            await using var komut = baglanti.CreateCommand();
            komut.CommandText = "CREATE TABLE T (KOD VARCHAR(10), AD NVARCHAR(50) NULL, TUTAR DECIMAL(18,2)); " +
                                "INSERT INTO T VALUES ('A1', N'Ayşe', 10.5), ('A2', NULL, 20), ('B1', N'Veli', 30)";
            await komut.ExecuteNonQueryAsync();
        }
        return new ErpSqlHelper(new SqlServerConnectionFactory(dize));
    }

    [Fact]
    public async Task Satirlar_parametreyle_akar_en_fazla_satir_sinirlanir()
    {
        var sql = await HazirlaAsync();
        var satirlar = new List<ERP.Core.Models.ErpRow>();
        await foreach (var r in sql.QueryAsync("SELECT KOD, AD, TUTAR FROM T WHERE KOD LIKE @k ORDER BY KOD",
                           [ErpSqlParameter.Of("@k", "A%", DbType.AnsiString)], timeoutSeconds: 5, cancellationToken: default))
            satirlar.Add(r);
        // Column lookup ignores case, since kod finds KOD. The AnsiString LIKE parameter matches
        // A1 and A2 but not B1.
        Assert.Equal(["A1", "A2"], satirlar.Select(r => (string)r["kod"]!));
        Assert.Equal("Ayşe", satirlar[0].GetAs<string>("AD"));
        // A NULL column reads as null, and GetAs<long> converts the DECIMAL 20.00 to 20.
        Assert.Null(satirlar[1]["AD"]);
        Assert.Equal(20L, satirlar[1].GetAs<long>("TUTAR"));

        int sayi = 0;
        // maxRows stops the stream after two of the three rows.
        await foreach (var _ in sql.QueryAsync("SELECT KOD FROM T ORDER BY KOD", null, maxRows: 2)) sayi++;
        Assert.Equal(2, sayi);

        var adlar = await sql.QueryAsync("SELECT AD FROM T WHERE AD IS NOT NULL ORDER BY KOD", r => r.GetString(0));
        Assert.Equal(["Ayşe", "Veli"], adlar);
        // No matching row gives null for a nullable scalar.
        Assert.Null(await sql.ExecuteScalarAsync<long?>("SELECT TUTAR FROM T WHERE KOD = @k", [ErpSqlParameter.Of("@k", "YOK")], ct: default));
        Assert.Equal(3, await sql.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM T", null, 5, default));
    }

    [Fact]
    public async Task Sunucu_iletileri_alinir_zaman_asimi_hata_verir()
    {
        var sql = await HazirlaAsync();
        var iletiler = new List<string>();
        // Enumerating with an empty body is enough to run the batch and pass each PRINT text to
        // iletiler.Add.
        await foreach (var _ in sql.QueryAsync("PRINT 'hazir'; SELECT KOD FROM T", null, 5, iletiler.Add)) { }
        Assert.Equal(["hazir"], iletiler);

        var yavas = "WITH n(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM n WHERE x < 30000000) SELECT COUNT(*) FROM n";
        // ThrowsAsync demands the exact type, so the helper lets SqlException through without
        // wrapping it.
        var hata = await Assert.ThrowsAsync<SqlException>(() => sql.ExecuteScalarAsync<long>(yavas, null, 1, default));
        Assert.Contains("timeout", hata.Message, StringComparison.OrdinalIgnoreCase);
    }
}
