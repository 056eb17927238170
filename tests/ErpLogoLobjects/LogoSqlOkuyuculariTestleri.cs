/*
 * Runs the read-only readers against the sample firm 901 that LogoVeritabaniTestleri.YukleAsync
 * loads into the fixture's database. The tests check dry runs for bank and accounting vouchers,
 * and cari code lookups by prefix.
 */
using BorcTakip.Tests.ErpBorcKapama;
using BorcTakip.Tests.Ortak;
using Erp.Logo;
using Erp.Logo.Lobjects;
using Xunit;

namespace BorcTakip.Tests.ErpLogoLobjects;

/// <summary>008'in salt-okunur Logo okuyucuları, SQL stand-in'indeki örnek firma üzerinde.</summary>
public class LogoSqlOkuyuculariTestleri(SqlSunucuFixture sql) : IClassFixture<SqlSunucuFixture>
{
    [Fact]
    public async Task Banka_fisi_kuru_calistirma_hesap_cari_ve_mukerrer_numarayi_denetler()
    {
        var b = await LogoVeritabaniTestleri.YukleAsync(sql);
        var s = new LogoBankaSorgusu(b, 901);
        var tarih = new DateOnly(2026, 3, 10);

        // The dry run lists its problems in a fixed order, missing cari first and then the
        // duplicate number, and still fills the summary: 10 + 5 gives Toplam 15 over 2 lines, with
        // MevcutRef 6.
        var on = await s.KuruCalistirAsync(new LogoBankaFisi("H-0001", tarih, "102.01", [new("120.001", 10m), new("120.999", 5m)]), 1);
        Assert.False(on.Basarili);
        Assert.Equal(("Ornek Bankasi TL", 15m, 2, 6), (on.BankaHesapAdi, on.Toplam, on.SatirSayisi, on.MevcutRef));
        Assert.Equal(["Cari Logo'da yok: 120.999.", "Aynı numaralı banka fişi Logo'da zaten var: H-0001."], on.Sorunlar);

        // Number ~ with a known cari passes, and an unknown bank account code is reported by name.
        Assert.True((await s.KuruCalistirAsync(new LogoBankaFisi("~", tarih, "102.01", [new("120.002", 10m)]), 1)).Basarili);
        Assert.Contains("Banka hesabı Logo'da yok: 999.", (await s.KuruCalistirAsync(new LogoBankaFisi(null, tarih, "999", [new("120.002", 1m)]), 1)).Sorunlar);
        Assert.Equal((true, 150m), ((await s.FisAsync("H-0001", 1)).Bulundu, (await s.FisAsync("H-0001", 1)).Toplam));
    }

    [Fact]
    public async Task Cari_kodlari_ve_muhasebe_kodlari_okunur()
    {
        var b = await LogoVeritabaniTestleri.YukleAsync(sql);
        var cari = new LogoCariKodSorgusu(b, 901);
        Assert.Equal(5, (await cari.KodlarAsync("120.")).Count);
        Assert.Equal(5L, await cari.EnBuyukSiraAsync("120.", 3, ""));
        Assert.False(await cari.VarMiAsync("120.999"));

        // Among the referenced codes, only account 601 and cost centre MM1 are missing. PRJ-01
        // exists, so EksikProjeler is empty, yet the voucher is still not writable.
        var kuru = await new LogoMuhasebeSorgusu(b, 901).KuruCalistirAsync(new LogoMuhasebeFisi(null, new DateOnly(2026, 1, 5), 4,
            [new("120", 10m, 0m, ProjeKodu: "PRJ-01"), new("601", 0m, 10m, MasrafMerkeziKodu: "MM1")]));
        Assert.False(kuru.Yazilabilir);
        Assert.Equal(["601"], kuru.EksikHesaplar);
        Assert.Equal(["MM1"], kuru.EksikMasrafMerkezleri);
        Assert.Empty(kuru.EksikProjeler);
    }
}
