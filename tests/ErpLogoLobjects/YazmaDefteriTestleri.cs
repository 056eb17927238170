/*
 * Checks DefterliLobjectsCagirici over a real SQL write log. A keyed write inside a
 * LogoYazmaKapsami is recorded, and a repeat throws LogoYazmaTekrari without reaching the inner
 * caller. Reads are not recorded, and a failed write is recorded with its error class.
 */
using System.Text.Json;
using BorcTakip.Tests.Ortak;
using Erp.Logo;
using Erp.Logo.Lobjects;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace BorcTakip.Tests.ErpLogoLobjects;

/// <summary>Yazma defteri SQL stand-in'inde: kayıtlı yazma ikinci kez Logo'ya gitmez, sonucu deftere yazılır.</summary>
public class YazmaDefteriTestleri(SqlSunucuFixture sql) : IClassFixture<SqlSunucuFixture>
{
    /// <summary>
    /// Counts the calls that reach the inner caller, which shows whether the logging wrapper let a
    /// call through.
    /// </summary>
    private sealed class SayanCagirici(Func<string, JsonElement> yanit) : ILobjectsCagirici
    {
        public int Sayi;
        public Task<JsonElement> CagirAsync(LogoBaglantiAyari a, string metod, object? prm, CancellationToken ct = default)
        {
            Sayi++;
            return Task.FromResult(yanit(metod));
        }
    }

    [Fact]
    public async Task Anahtarli_yazma_deftere_islenir_tekrari_logoya_gitmez()
    {
        var baglanti = sql.YeniVeritabani("Defter");
        var defter = new SqlLogoYazmaDefteri(() => baglanti, "LogoYazmaDefteri");
        await defter.EnsureAsync();
        // Calling EnsureAsync a second time checks that creating the table can be repeated.
        await defter.EnsureAsync();
        var ic = new SayanCagirici(m => m == LobjectsBankaMetotlari.Sil ? throw new LobjectsHatasi(LobjectsHatasi.IslemBasarisiz, "Logo reddetti")
            : JsonDocument.Parse("""{"Success":true,"Number":"B-0007","LogicalRef":7}""").RootElement);
        var c = new DefterliLobjectsCagirici(ic, defter, "borctakip", NullLogger<DefterliLobjectsCagirici>.Instance, () => "ayse");
        var a = new LogoBaglantiAyari { Kanal = "LObjects" };
        var govde = new { Number = "B-0007" };

        using (LogoYazmaKapsami.Ac("calisma-1"))
        {
            await c.CagirAsync(a, LobjectsBankaMetotlari.Olustur, govde);
            // The repeat carries the earlier record, whose KayitNo B-0007 was taken from the first
            // reply's Number.
            var tekrar = await Assert.ThrowsAsync<LogoYazmaTekrari>(() => c.CagirAsync(a, LobjectsBankaMetotlari.Olustur, govde));
            Assert.Equal("B-0007", tekrar.Onceki.KayitNo);
            await c.CagirAsync(a, LobjectsBankaMetotlari.Getir, govde);   // okuma defterlenmez
        }
        await Assert.ThrowsAsync<LobjectsHatasi>(() => c.CagirAsync(a, LobjectsBankaMetotlari.Sil, govde));
        // The inner caller saw three calls: the first Olustur, Getir and Sil; the repeated Olustur
        // never reached it.
        Assert.Equal(3, ic.Sayi);

        var kayitlar = await defter.ListeleAsync();
        Assert.Equal(2, kayitlar.Count);
        var sil = kayitlar.Single(k => k.Varlik == LobjectsBankaMetotlari.Sil);
        // The Sil outside any scope is still recorded, as KaliciHata with the rejection text.
        Assert.Equal((LogoYazmaDurumu.KaliciHata, "Logo reddetti", false), (sil.Durum, sil.Hata, sil.BasariliMi));
        var yaz = kayitlar.Single(k => k.Varlik == LobjectsBankaMetotlari.Olustur);
        Assert.Equal((LogoYazmaDurumu.Yazildi, "B-0007", "ayse", 901, "LObjects"), (yaz.Durum, yaz.KayitNo, yaz.Kullanici, yaz.Firma, yaz.Kanal));
        // TabloAdi refuses a name that contains a semicolon and spaces.
        Assert.Throws<ArgumentException>(() => SqlLogoYazmaDefteri.TabloAdi("x; DROP TABLE y"));
    }
}
