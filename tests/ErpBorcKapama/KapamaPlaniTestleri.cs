/*
 * Tests for FIFO debt closing. Ledger rows built by P are planned into matches in which each
 * credit pays off the oldest open debts first. The plan is then fingerprinted, turned into preview
 * and result reports, stored as JSON and restored, and applied through a recording closer.
 * Everything downstream resolves against the plan's objects: restored results point back at the
 * same account entries, and the applier calls the closer per credit in plan order.
 */
using System.Text.Json;
using Erp.BorcKapama;
using Erp.Logo;
using Xunit;

namespace BorcTakip.Tests.ErpBorcKapama;

public class KapamaPlaniTestleri
{
    /// <summary>
    /// Sign 0 rows act as debts and sign 1 rows as credits; the account code is "120." plus the
    /// zero-padded account number, and both dates come from the due date.
    /// </summary>
    internal static PaytransSatiri P(long r, long cari, int isaret, string vade, decimal toplam, decimal odenen = 0, int doviz = 0) =>
        new(r, cari, "120." + cari.ToString("000"), "Cari " + cari, isaret, DateTime.Parse(vade), DateTime.Parse(vade),
            toplam, odenen, doviz, isaret == 0 ? 4 : 7, 8, r);

    [Fact]
    public void Fifo_eski_vadeli_borcu_once_kapatir_kalani_tasir()
    {
        // Worked case: credit 3 (100) pays debt 1 (60, the older one) in full and 40 of debt 2
        // (70), leaving 30. Credit 4 is already fully paid (50 of 50) and is ignored, and the
        // input order does not matter.
        var plan = FifoPlanlayici.Planla([
            P(2, 1, 0, "2026-02-05", 70), P(1, 1, 0, "2026-01-10", 60), P(3, 1, 1, "2026-03-01", 100),
            P(4, 1, 1, "2026-03-02", 50, 50),       // tamamen kapanmış alacak
        ], dovizAyrimi: false);

        var c = Assert.Single(plan.Cariler);
        Assert.Equal([new Eslesme(3, 1, 60), new Eslesme(3, 2, 40)], c.Eslesmeler);
        Assert.Equal([3L], c.AlacakSirasi);
        Assert.Equal((100m, 30m, 0m), (c.KapanacakToplam, c.KalanBorc, c.KalanAlacak));
        Assert.Equal(2, plan.EslesmeSayisi);
        // YalnizTl is true because every matched row has currency 0.
        Assert.True(c.YalnizTl);
    }

    [Fact]
    public void Doviz_ayrimi_ve_tek_yonlu_cariler()
    {
        var satirlar = new[]
        {
            P(1, 1, 0, "2026-01-01", 100), P(2, 1, 1, "2026-01-05", 80, doviz: 1),
            P(3, 2, 0, "2026-01-01", 50),                      // yalnız borç
            P(4, 3, 1, "2026-01-01", 20), P(5, 3, 1, "2026-01-02", 30), // yalnız alacak
        };
        // Without separation, account 1 pairs a TL debt of 100 with a foreign-currency credit of
        // 80, so 80 closes. Accounts 2 and 3 are skipped, one with only debts and one with only
        // credits.
        var ayrimsiz = FifoPlanlayici.Planla(satirlar, dovizAyrimi: false);
        Assert.Equal(80m, ayrimsiz.KapanacakToplam);
        Assert.False(ayrimsiz.Cariler[0].YalnizTl);
        Assert.Equal(["Açık alacak yok (yalnız borç).", "Açık borç yok (yalnız alacak)."], ayrimsiz.Atlananlar.Select(a => a.Neden));

        // With separation, account 1 splits into currency 0 (only a debt) and currency 1 (only a
        // credit); both are skipped, so no account remains.
        var ayrimli = FifoPlanlayici.Planla(satirlar, dovizAyrimi: true);
        Assert.Empty(ayrimli.Cariler);
        Assert.Equal([0, 1], ayrimli.Atlananlar.Where(a => a.CariRef == 1).Select(a => a.Doviz!.Value));
        Assert.True(DovizKodu.TlMi(160) && !DovizKodu.TlMi(1));
    }

    [Fact]
    public void Parmak_izi_sirasiz_ayni_tutar_degisince_farkli()
    {
        var a = FifoPlanlayici.Planla([P(1, 1, 0, "2026-01-01", 60), P(2, 1, 0, "2026-01-02", 70), P(3, 1, 1, "2026-01-03", 100)], false);
        // Reversing the matches keeps the fingerprint the same, so it does not depend on order;
        // changing the credit to 99 changes it, and a plan without matches gives an empty string.
        var b = a with { Cariler = [a.Cariler[0] with { Eslesmeler = a.Cariler[0].Eslesmeler.Reverse().ToList() }] };
        Assert.Equal(PlanParmakIzi.Hesapla(a), PlanParmakIzi.Hesapla(b));
        var c = FifoPlanlayici.Planla([P(1, 1, 0, "2026-01-01", 60), P(2, 1, 0, "2026-01-02", 70), P(3, 1, 1, "2026-01-03", 99)], false);
        Assert.NotEqual(PlanParmakIzi.Hesapla(a), PlanParmakIzi.Hesapla(c));
        Assert.Equal("", PlanParmakIzi.Hesapla(FifoPlanlayici.Planla([P(1, 1, 0, "2026-01-01", 60)], false)));
    }

    /// <summary>
    /// The result counts as closed only when the text is "closed"; the closed amount is half the
    /// total paid change, for example +60 on the credit and +60 on the debt give 120 / 2 = 60.
    /// </summary>
    private static LogoBorcKapamaSonucu Logo(string sonuc, params LogoPaytransDegisimi[] degisen) =>
        new(sonuc == "closed", sonuc, null, null, degisen.Sum(d => (d.OdenenSonra ?? 0) - (d.OdenenOnce ?? 0)) / 2, null, null, [], degisen);

    [Fact]
    public void Saklanan_sonuc_json_uzerinden_ayni_plana_cozulur()
    {
        var plan = FifoPlanlayici.Planla([P(1, 1, 0, "2026-01-01", 60), P(3, 1, 1, "2026-01-03", 100), P(4, 1, 1, "2026-01-04", 5)], false);
        var cari = plan.Cariler[0];
        var u = new UygulamaSonucu([
            new(cari, cari.Alacaklar[0], SatirDurumu.Kapandi, Logo("closed", new(3, 1, 0, 60), new(1, 0, 0, 60)), null),
        ], false, null, [new(cari, cari.Borclar, null)], 901, 1);

        // The status is serialised by name ("Kapandi"), not by number.
        var json = JsonSerializer.Serialize(SaklanacakSonuc.Olustur(u), BorcKapamaJson.Secenek);
        Assert.Contains("\"durum\":\"Kapandi\"", json);
        // Coz resolves back to the same plan objects, which Assert.Same checks; firm 901, period 1
        // and the account snapshot survive the round trip.
        var geri = JsonSerializer.Deserialize<SaklanacakSonuc>(json, BorcKapamaJson.Secenek)!.Coz(plan);
        Assert.Same(cari, geri.Satirlar[0].Cari);
        Assert.Equal(60m, geri.Satirlar[0].Logo!.DegisenSatirlar[1].OdenenSonra);
        Assert.Equal((901, 1, 1), (geri.Firma, geri.Donem, geri.CariGoruntuleri.Count));

        // A plan whose credit ref is 9 instead of the stored 3 cannot resolve the saved result and
        // throws InvalidDataException.
        var baska = FifoPlanlayici.Planla([P(1, 1, 0, "2026-01-01", 60), P(9, 1, 1, "2026-01-03", 100)], false);
        Assert.Throws<InvalidDataException>(() => JsonSerializer.Deserialize<SaklanacakSonuc>(json, BorcKapamaJson.Secenek)!.Coz(baska));
    }

    [Fact]
    public void Rapor_onizleme_ve_sonuc()
    {
        var plan = FifoPlanlayici.Planla([P(1, 1, 0, "2026-01-01", 60), P(2, 1, 0, "2026-01-02", 70), P(3, 1, 1, "2026-01-03", 100),
            P(5, 2, 0, "2026-01-01", 10), P(6, 2, 1, "2026-01-02", 10)], false);
        var on = KapamaRaporu.OnizlemeOlustur(plan);
        Assert.True(on.Onizleme);
        // Account 1 closes 100 and account 2 closes 10, giving 110.
        Assert.Equal(110m, on.ToplamKapatilan);
        var ozet = on.CariOzetleri[0];
        Assert.Equal((3, 100m, 30m, 0m), (ozet.IslemSayisi, ozet.KapatilanToplam, ozet.KalanAcikBorc, ozet.KalanAcikAlacak));
        // Debt 2 had 70 and received 40, so 30 stays open.
        Assert.Equal(30m, on.Islemler.Single(i => i.Ref == 2).KalanAcik);

        var c1 = plan.Cariler[0];
        var c2 = plan.Cariler[1];
        var sonuc = new UygulamaSonucu([
            new(c1, c1.Alacaklar[0], SatirDurumu.Kapandi, Logo("closed", new(3, 1, 0, 100), new(1, 0, 0, 60), new(2, 0, 0, 40)), null),
            new(c2, c2.Alacaklar[0], SatirDurumu.Uyusmuyor, Logo("mismatch"), "Logo'da değişmiş"),
        ], false, null);
        // Only the closed account gets a summary; the mismatched row becomes a problem tied to
        // credit 6, and its three changed rows make up the Islemler list.
        var r = KapamaRaporu.SonucOlustur(sonuc);
        Assert.False(r.Onizleme);
        Assert.Equal(100m, Assert.Single(r.CariOzetleri).KapatilanToplam);
        Assert.Equal(3, r.Islemler.Count);
        var sorun = Assert.Single(r.Sorunlar);
        Assert.Equal((6L, SatirDurumu.Uyusmuyor), (sorun.AlacakRef, sorun.Durum));
    }

    /// <summary>
    /// Records every call with its expected values; the outcome text per credit comes from the
    /// supplied function, and rollback is not supported here.
    /// </summary>
    private sealed class KayitliKapatici(Func<long, string> sonuc) : IBorcKapatici
    {
        public List<(long Ref, LogoPaytransBeklenen Beklenen)> Cagrilar { get; } = [];
        public Task<LogoBorcKapamaSonucu> KapatAsync(long alacakRef, DateTime b, DateTime e, LogoPaytransBeklenen beklenen, CancellationToken ct)
        {
            Cagrilar.Add((alacakRef, beklenen));
            return Task.FromResult(Logo(sonuc(alacakRef)));
        }
        public Task<LogoBorcKapamaSonucu> GeriAlAsync(long r, LogoPaytransBeklenen b, CancellationToken ct) => throw new NotSupportedException();
    }

    [Fact]
    public async Task Uygulama_alacak_sirasiyla_cagirir_dovizli_cariyi_ve_basarisizdan_sonrasini_atlar()
    {
        // Account 1 has a debt of 500 against credits 3, 4 and 5. The closer fails for 4, so 5 is
        // skipped. Account 2 is in foreign currency and is skipped without a call, and account 3
        // closes credit 9, which gives calls 3, 4 and 9.
        var plan = FifoPlanlayici.Planla([
            P(1, 1, 0, "2026-01-01", 500), P(3, 1, 1, "2026-01-02", 100), P(4, 1, 1, "2026-01-03", 100), P(5, 1, 1, "2026-01-04", 100),
            P(6, 2, 0, "2026-01-01", 50, doviz: 1), P(7, 2, 1, "2026-01-02", 50, doviz: 1),
            P(8, 3, 0, "2026-01-01", 50), P(9, 3, 1, "2026-01-02", 50),
        ], false);
        var k = new KayitliKapatici(r => r == 4 ? "failed" : "closed");

        var u = await BorcKapamaUygulayici.UygulaAsync(plan, 901, 1, k, new UygulamaSecenekleri());

        Assert.Equal([3L, 4L, 9L], k.Cagrilar.Select(c => c.Ref));
        // The first call carries the expected values computed from the plan for credit 3.
        Assert.Equal(new LogoPaytransBeklenen(1, 1, 100, "0"), k.Cagrilar[0].Beklenen);
        Assert.Equal([SatirDurumu.Kapandi, SatirDurumu.Basarisiz, SatirDurumu.Atlandi, SatirDurumu.Atlandi, SatirDurumu.Kapandi],
            u.Satirlar.Select(s => s.Durum));
        Assert.False(u.Durduruldu);
        Assert.Equal(2, u.KapananSatir);
    }
}
