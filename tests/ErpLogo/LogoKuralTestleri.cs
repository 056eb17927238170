/*
 * Unit tests for in-memory rules: grouping delivery notes into invoices, invoice line codes, bank
 * voucher and stock card checks, card update rollback, channel choice, the setup guide and the
 * write gate. Each test builds records directly and checks the exact results, messages and counts
 * the rules return.
 */
using Erp.Logo;
using Xunit;

namespace BorcTakip.Tests.ErpLogo;

public class LogoKuralTestleri
{
    /// <summary>
    /// Every note has net 100, VAT 20 and total 120 with cari code "C"+cari, so a group sum shows
    /// how many notes it holds; the fixed 8 shows up as T8 in group keys.
    /// </summary>
    private static LogoIrsaliyeDurumu Irs(int r, int cari, string tarih, bool faturali = false, string? sorun = null) =>
        new(r, "I" + r, DateOnly.Parse(tarih), 8, cari, "C" + cari, "Cari " + cari, faturali, 0, false, 100m, 20m, 120m, 1, 0, sorun);

    [Fact]
    public void Faturalar_ay_sonu_gruplanir_elenenler_gerekceli()
    {
        // Ref 1 appears twice, ref 4 is already invoiced, ref 5 carries a problem text and ref 6
        // falls under dolu {6}, so only refs 1, 2 and 3 of cari 5 get grouped, and AySonu splits
        // them into March and April.
        var liste = new[] { Irs(1, 5, "2026-03-02"), Irs(2, 5, "2026-03-20"), Irs(3, 5, "2026-04-01"), Irs(1, 5, "2026-03-02"),
            Irs(4, 6, "2026-03-05", faturali: true), Irs(5, 6, "2026-03-06", sorun: "Fiyatsız satır."), Irs(6, 6, "2026-03-07") };
        var g = LogoFaturaKurallari.Grupla(liste, LogoFaturaGruplamaKurali.AySonu, cokluIzinli: true, dolu: new HashSet<int> { 6 });
        Assert.Equal(["C5-T8-2026-03", "C5-T8-2026-04"], g.Gruplar.Select(x => x.Anahtar));
        // 240 is two notes of 120, so the duplicate ref 1 is counted once; the four skipped notes
        // each keep a reason, and a note's own problem text becomes its Neden.
        Assert.Equal(240m, g.Gruplar[0].Net + g.Gruplar[0].Kdv);
        Assert.Equal(4, g.Atlananlar.Count);
        Assert.Equal("Fiyatsız satır.", g.Atlananlar.Single(a => a.Irsaliye.Ref == 5).Neden);

        // Without cokluIzinli each of the three notes becomes its own group, and one note records
        // the split.
        var bolunen = LogoFaturaKurallari.Grupla(liste.Take(3), LogoFaturaGruplamaKurali.CariBasina, cokluIzinli: false);
        Assert.Equal(3, bolunen.Gruplar.Count);
        Assert.Single(bolunen.Notlar);
        // The invoice date is the month end unless the given date is earlier: 2026-03 with 1 May
        // gives 31 March, and with 10 March it gives 10 March.
        Assert.Equal(new DateOnly(2026, 3, 31), LogoFaturaKurallari.AySonuTarihi("2026-03", new DateOnly(2026, 5, 1)));
        Assert.Equal(new DateOnly(2026, 3, 10), LogoFaturaKurallari.AySonuTarihi("2026-03", new DateOnly(2026, 3, 10)));
    }

    [Fact]
    public void Fatura_satir_kodlari_kirpilir_bos_olanlar_atlanir()
    {
        var k = LogoFaturaSatirKodu.Kur(7, " 770.01 ", null, "P1");
        Assert.Equal("770.01", k.Alanlar["account"]);
        Assert.False(k.Alanlar.ContainsKey(LogoFaturaSatirAlani.MasrafMerkezi));
        Assert.Equal("P1", k.Alanlar[LogoFaturaSatirAlani.Proje]);
    }

    [Fact]
    public void Banka_fisi_denetimi_her_sorunu_listeler()
    {
        var iyi = new LogoBankaFisi("~", new DateOnly(2026, 1, 5), "BNK01", [new("120.01", 150.25m), new("120.02", 10m)]);
        Assert.Empty(LogoBankaKurallari.Denetle(iyi));
        Assert.Equal(160.25m, iyi.Toplam);
        // Denetle reports every fault rather than stopping at the first: these changes yield five
        // messages, and lines are numbered from 1.
        var kotu = iyi with { Tur = 3, Tarih = default, Satirlar = [new(" ", 1.005m), new("120.01", 0m)] };
        var sorunlar = LogoBankaKurallari.Denetle(kotu);
        Assert.Equal(5, sorunlar.Count);
        Assert.Contains("Satır 1: tutar en fazla 2 ondalık (kuruş) olmalı.", sorunlar);
        // Leading spaces are dropped before the text is cut to 3 characters, so the result is ABC.
        Assert.Equal("ABC", LogoBankaKurallari.Kirp("  ABCDEF ", 3));
    }

    [Fact]
    public void Stok_karti_denetimi_barkod_kdv_tur_ve_varyant()
    {
        var k = new LogoStokKart { Kod = "STK01", Ad = "Vida", KdvOrani = 20m, Barkodlar = [new("4006381333931")] };
        Assert.Empty(LogoStokKurallari.Denetle(k));
        var kotu = k with
        {
            Tur = 2, TakipTuru = 3, SatisKdvOrani = 18m,
            Barkodlar = [new("4006381333932"), new("4006381333932")],
            Varyantlar = [new("V1", "Kırmızı", [])],
        };
        var s = LogoStokKurallari.Denetle(kotu);
        Assert.Equal(7, s.Count);
        Assert.Contains("4006381333932: barkod kartta birden çok kez.", s);
        Assert.Contains(s, m => m.StartsWith("4006381333932: EAN kontrol hanesi hatalı (beklenen: 1)"));
    }

    [Fact]
    public void Kart_geri_alma_yalniz_degisen_alanlari_eski_degere_doner()
    {
        var sonuc = new LogoKartGuncellemeSonucu(true, true, 12, "C1", false, true,
            [new("NAME", "Eski", "Yeni", "changed", Dogrulanan: "YENI"), new("CITY", "A", "A", "kept")], null);
        // Only changed fields go into the rollback, with the old value under a lower-case key.
        // Beklenen keeps the read-back value, so the rollback expects the card to still hold what
        // the update left.
        var geri = LogoKartGuncellemeKurallari.GeriAlmaIstegi(LogoKartTuru.Cari, sonuc)!;
        Assert.Equal("Eski", geri.Alanlar["name"]);
        Assert.Equal("YENI", geri.Beklenen!["NAME"]);
        Assert.Single(geri.Alanlar);
        Assert.Null(LogoKartGuncellemeKurallari.GeriAlmaIstegi(LogoKartTuru.Cari, sonuc with { Yazildi = false }));
        Assert.Equal("customer", LogoKartGuncellemeKurallari.TurAdi(LogoKartTuru.Cari));
        Assert.Equal("material", LogoKartGuncellemeKurallari.TurAdi(LogoKartTuru.Stok));
        Assert.True(LogoKartGuncellemeKurallari.AnahtarMi(" code "));
    }

    [Fact]
    public void Kanal_karari()
    {
        // Bridge with LObjects gives LObjects, Bridge with Kapali falls back to Bridge, and
        // LObjects with Bridge gives Excel. Fis answers Bridge for lower-case lobjects, and Normal
        // turns an unknown name into Kapali.
        Assert.Equal("LObjects", LogoKanalKarari.Kart("Bridge", "LObjects"));
        Assert.Equal("Bridge", LogoKanalKarari.Kart("Bridge", "Kapali"));
        Assert.Equal("Excel", LogoKanalKarari.Kart("LObjects", "Bridge"));
        Assert.Equal("Bridge", LogoKanalKarari.Fis("lobjects"));
        Assert.Equal(LogoKanallari.Kapali, LogoKanallari.Normal("xyz"));
    }

    [Fact]
    public void Kurulum_rehberi_oneri_engel_ve_mod_gorunumu()
    {
        var yok = new LogoOrtamBilgisi(false, BridgeBulutaErisim: false);
        Assert.Equal(LogoKurulumModlari.Bridge, LogoKurulumRehberi.Oner(yok).OnerilenMod);
        Assert.Equal("Engel.LobjectsYok", LogoKurulumRehberi.Engel("dogrudan", yok));
        Assert.Equal("Engel.BulutYok", LogoKurulumRehberi.Engel("Bridge", yok));
        Assert.Equal("Engel.ModSecilmedi", LogoKurulumRehberi.Engel("", yok));

        // With BridgeDestegi.Yok the view overrides Oner and proposes Dogrudan, using the en-US
        // texts from Metinler. The Bridge entry at index 1 is shown closed, and its third
        // precondition reads Missing.
        var g = LogoKurulumRehberi.Gorunum(yok, "en-US", BridgeDestegi.Yok);
        Assert.Equal(LogoKurulumModlari.Dogrudan, g.OnerilenMod);
        Assert.Equal(LogoKurulumRehberi.Metinler["Oner.YalnizDogrudan"].En, g.OneriGerekcesi);
        var bridge = g.Modlar[1];
        Assert.True(bridge.Kapali);
        Assert.Equal(LogoKurulumRehberi.Metinler["Engel.BridgeYakinda"].En, bridge.Engel);
        Assert.Equal("Missing", bridge.Onkosullar[2].DurumMetni);
    }

    [Fact]
    public void Yazma_kapisi_korunan_firmayi_onaysiz_gecirmez()
    {
        // The default settings pass. Firma 1 needs CanliOnayFirma set to the same firm, a firm
        // outside IzinliFirmalar is refused with a reason, and Firma 0 is refused.
        var a = new LogoBaglantiAyari();
        Assert.True(LogoYazmaKapisi.Denetle(a).Serbest);
        Assert.False(LogoYazmaKapisi.Denetle(a with { Firma = 1 }).Serbest);
        Assert.True(LogoYazmaKapisi.Denetle(a with { Firma = 1, CanliOnayFirma = 1 }).Serbest);
        Assert.Contains("izin listesinde değil", LogoYazmaKapisi.Denetle(a with { IzinliFirmalar = "902" }).Neden);
        Assert.False(LogoYazmaKapisi.Denetle(a with { Firma = 0 }).Serbest);
        Assert.Null(LogoYazmaKapisi.OnayKoru(1, 901));
    }
}
