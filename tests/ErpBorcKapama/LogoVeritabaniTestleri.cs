/*
 * Runs the Logo data readers, the FIFO planner and the cross-process lock against a database built
 * fresh for each test. LogoAsync delegates to YukleAsync. YukleAsync asks the class fixture for a
 * new database, loads the schema and then the sample company, and returns the connection string.
 * Every reader and the lock receive that string along with the numbers 901 and 1.
 */
using BorcTakip.Tests.Ortak;
using Erp.BorcKapama;
using Erp.Logo.Lobjects;
using Microsoft.Data.SqlClient;
using Xunit;

namespace BorcTakip.Tests.ErpBorcKapama;

/// <summary>SQL stand-in'inde Logo şeması ve örnek firma (stubs/SqlSunucu/Logo) üzerinde okuyucular ve kilit.</summary>
public class LogoVeritabaniTestleri(SqlSunucuFixture sql) : IClassFixture<SqlSunucuFixture>
{
    private Task<string> LogoAsync() => YukleAsync(sql);

    /// <summary>Yeni bir veritabanına Logo şemasını ve örnek firmayı yükler.</summary>
    internal static async Task<string> YukleAsync(SqlSunucuFixture sql)
    {
        var baglanti = sql.YeniVeritabani("Logo");
        await using var cn = new SqlConnection(baglanti);
        await cn.OpenAsync();
        // The schema goes in before the sample company so the tables exist when the rows load.
        // Each file is sent to the server whole, as one batch.
        foreach (var dosya in new[] { "logo-sema.sql", "ornek-firma.sql" })
        {
            await using var k = new SqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Logo", dosya)), cn);
            await k.ExecuteNonQueryAsync();
        }
        return baglanti;
    }

    [Fact]
    public async Task Adaylar_iptal_ve_haric_odeme_turu_disinda_iki_yonlu_carilerden_okunur_ve_planlanir()
    {
        var b = await LogoAsync();
        var adaylar = await SqlAdayOkuyucu.OkuAsync(b, 901, 1, new KapamaSuzgeci());
        // Ref 7 is the only id from 1 to 9 missing from the default read.
        Assert.Equal([1L, 2, 3, 4, 5, 6, 8, 9], adaylar.Select(a => a.Ref));
        var r5 = adaylar.Single(a => a.Ref == 5);
        Assert.Equal(("120.002", "Bora Yapi A.S.", 200m, new DateTime(2026, 1, 20)), (r5.CariKodu, r5.CariUnvan, r5.Acik, r5.Vade));

        // With currency separation off, the first account's three matches close 800 + 200 + 200 =
        // 1200. The other accounts therefore supply the remaining 240 of the 1440 total across 2
        // of the 5 matches, and 300 of the first account's debt stays open.
        var plan = FifoPlanlayici.Planla(adaylar, dovizAyrimi: false);
        Assert.Equal([new Eslesme(3, 1, 800), new Eslesme(4, 1, 200), new Eslesme(4, 2, 200)], plan.Cariler[0].Eslesmeler);
        Assert.Equal((1440m, 5, 300m), (plan.KapanacakToplam, plan.EslesmeSayisi, plan.Cariler[0].KalanBorc));
        Assert.Equal([true, true, false], plan.Cariler.Select(c => c.YalnizTl));

        var suzulen = await SqlAdayOkuyucu.OkuAsync(b, 901, 1, new KapamaSuzgeci
        {
            TarihBitis = new DateOnly(2026, 2, 28), HaricOdemeTurleri = [], CariKodu = CariKoduKosulu.Joker("120.00*"),
            OzelKodlar = new Dictionary<int, IReadOnlyList<string>> { [1] = ["BOLGE1"] },
        });
        // Even with the excluded payment types cleared, Ref 7 stays out. The date bound, the
        // 120.00* wildcard and the special-code filter together remove 4, 8 and 9.
        Assert.Equal([1L, 2, 3, 5, 6], suzulen.Select(a => a.Ref));
        Assert.Empty(await SqlAdayOkuyucu.OkuAsync(b, 901, 1, new KapamaSuzgeci { CariKodu = CariKoduKosulu.Tek("120.003") }));
    }

    [Fact]
    public async Task Cari_goruntusu_iptal_faturaya_bagli_satiri_isaretler()
    {
        var b = await LogoAsync();
        var satirlar = await new SqlCariGoruntuOkuyucu(b, 901, 1).OkuAsync(5, CancellationToken.None);
        Assert.Equal([(10L, false), (11, true), (12, false)], satirlar.Select(s => (s.Ref, s.Iptal)));
        Assert.Equal(0m, satirlar[0].KapamaKuru);
    }

    [Fact]
    public async Task Surec_arasi_kilit_ikinci_alani_reddeder_birakinca_yeniden_alinir()
    {
        var b = await LogoAsync();
        // A second acquire on the same pair returns null instead of waiting or throwing. A
        // different last argument gets its own lock meanwhile. Disposing the first holder releases
        // it, so the same pair can be taken again.
        await using (var ilk = await SurecArasiKilit.AlAsync(b, 901, 1, CancellationToken.None))
        {
            Assert.NotNull(ilk);
            Assert.Null(await SurecArasiKilit.AlAsync(b, 901, 1, CancellationToken.None));
            await using var baskaDonem = await SurecArasiKilit.AlAsync(b, 901, 2, CancellationToken.None);
            Assert.NotNull(baskaDonem);
        }
        await using var yeniden = await SurecArasiKilit.AlAsync(b, 901, 1, CancellationToken.None);
        Assert.NotNull(yeniden);
    }

    [Fact]
    public async Task Fatura_durum_sorgusu_baslik_ve_satirlari_okur()
    {
        var b = await LogoAsync();
        var s = new LogoFaturaDurumSorgusu(b, 901, 1);
        var f = await s.OkuAsync(6);
        Assert.Equal(("F-0006", 8, true, 240m), (f!.No, f.Tur, f.Iptal, f.Brut));
        Assert.Empty(f.Satirlar);
        // An invoice reference with no header gives null rather than an exception.
        Assert.Null(await s.OkuAsync(99));
    }
}
