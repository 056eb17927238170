/*
 * Runs the ERP object operations end to end through a real worker process against a test SQL
 * server loaded with the ERP schema and one sample firm. LogoWorkerOrtami builds a single shared
 * setup per test class: it loads the database, exports its connection string, starts the worker,
 * logs it in, and wraps it in an ILobjectsCagirici. Each test drives that caller, then often reads
 * the LG_901 tables directly with SqlClient to check what was written. The tests share one
 * logged-in worker and one database, so each uses its own codes and refs to avoid touching another
 * test's data.
 */
using System.Text.Json;
using BorcTakip.Tests.ErpBorcKapama;
using BorcTakip.Tests.Ortak;
using Erp.Logo;
using Erp.Logo.Lobjects;
using Microsoft.Data.SqlClient;
using Xunit;

namespace BorcTakip.Tests.LogoWorker;

/// <summary>
/// Worker sürecinin Logo işleri: SQL stand-in'inde Logo şeması ve örnek firma, Logo nesneleri yerine
/// stubs/LogoNesneleri. Yazma çağrıları lisans kapısının arkasından (worker'a doğrudan) gider.
/// </summary>
public sealed class LogoWorkerOrtami : IAsyncLifetime
{
    /// <summary>
    /// Owned by this setup and disposed in DisposeAsync after the worker.
    /// </summary>
    private readonly SqlSunucuFixture _sql = new();

    /// <summary>
    /// Connection string to the loaded database; the tests use it to read and seed the LG_901
    /// tables directly.
    /// </summary>
    public string Baglanti { get; private set; } = "";
    public LobjectsWorker Worker { get; private set; } = null!;
    public ILobjectsCagirici Cagirici { get; private set; } = null!;

    /// <summary>Uygulamanın Logo ayarı: SQL sunucusu stand-in (giriş dizesi TLS ile bağlanır), kullanıcı LOGO/LOGO.</summary>
    public static LogoBaglantiAyari Ayar { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // YukleAsync returns the connection string that everything below derives from, so it must
        // finish before the environment variable and Ayar are set.
        Baglanti = await LogoVeritabaniTestleri.YukleAsync(_sql);
        // Set before BaslatAsync so a worker process started afterwards can see it; the variable
        // is process-wide.
        Environment.SetEnvironmentVariable("LOGO_NESNELERI_SQL", Baglanti);
        // The builder splits the connection string into server, database, user and password, which
        // Ayar needs as separate fields.
        var sql = new SqlConnectionStringBuilder(Baglanti);
        // Ayar is static, so every test reads the settings of the most recent setup; firm 901 and
        // period 1 match the LG_901_01 table prefix queried in the tests.
        Ayar = new()
        {
            Kanal = "LObjects", Firma = 901, Donem = 1, LogoKullanici = "LOGO", LogoParola = "LOGO", LoginUzantisi = "LP",
            SqlSunucu = sql.DataSource, SqlVeritabani = sql.InitialCatalog, SqlWindowsAuth = false, SqlKullanici = sql.UserID, SqlParola = sql.Password,
        };
        // The double underscore is the .NET configuration form of Logging:WorkerDirectory, which
        // sends worker logs to a temp folder.
        Environment.SetEnvironmentVariable("Logging__WorkerDirectory", Path.Combine(Path.GetTempPath(), "logo-worker-test"));
        // The worker must be started, then logged in, before Cagirici is built; a worker with no
        // login answers data calls with OturumYok, as LogoWorkerTestleri shows.
        Worker = await LobjectsWorker.BaslatAsync(LogoWorkerTestleri.WorkerYolu, CancellationToken.None);
        await Worker.GirisAsync(Ayar, CancellationToken.None);
        Cagirici = new DogrudanCagirici(Worker);
    }

    public async Task DisposeAsync()
    {
        // The worker is disposed before the SQL server so it does not outlive the database it is
        // connected to.
        await Worker.DisposeAsync();
        _sql.Dispose();
    }

    /// <summary>Yazma lisansı kapısının arkasından, worker'a doğrudan giden çağırıcı.</summary>
    private sealed class DogrudanCagirici(LobjectsWorker w) : ILobjectsCagirici
    {
        /// <summary>
        /// The settings argument is ignored; only the method name, parameters and token reach the
        /// worker's single logged-in session.
        /// </summary>
        public Task<JsonElement> CagirAsync(LogoBaglantiAyari a, string metod, object? prm, CancellationToken ct = default) =>
            w.CagirAsync(metod, prm, ct);
    }
}

/// <summary>Worker, Logo nesneleri stand-in bağlantısını ortam değişkeninden alır; onu değiştiren testlerle aynı anda koşmaz.</summary>
[Collection("Logo worker ortamı")]
public class LogoNesneleriIsTestleri(LogoWorkerOrtami o) : IClassFixture<LogoWorkerOrtami>
{
    /// <summary>
    /// Runs one query per ref on a single open connection and returns PAID values in the same order
    /// as the refs. A missing row makes ExecuteScalarAsync return null, which Convert.ToDecimal
    /// turns into 0.
    /// </summary>
    private async Task<decimal[]> OdenenAsync(params long[] refler)
    {
        await using var cn = new SqlConnection(o.Baglanti);
        await cn.OpenAsync();
        var sonuc = new List<decimal>();
        foreach (var r in refler)
        {
            await using var k = new SqlCommand("SELECT PAID FROM LG_901_01_PAYTRANS WHERE LOGICALREF = @r", cn);
            k.Parameters.AddWithValue("@r", r);
            sonuc.Add(Convert.ToDecimal(await k.ExecuteScalarAsync()));
        }
        return [.. sonuc];
    }

    [Fact]
    public async Task Baglanti_testi_firmalari_listeler_yanlis_parola_giris_hatasi_verir()
    {
        // Uses the shared logged-in worker; the firm list must hold exactly one entry, firm 901.
        var test = await new LobjectsBaglantiTesti(o.Cagirici).TestAsync(LogoWorkerOrtami.Ayar);
        Assert.True(test.Basarili, test.Neden);
        Assert.Equal([(901, "ORNEK TICARET A.S.")], test.Firmalar.Select(f => (f.No, f.Ad)));

        // A separate worker process, so the failed login happens outside the shared fixture
        // session and leaves it logged in.
        await using var w = await LobjectsWorker.BaslatAsync(LogoWorkerTestleri.WorkerYolu, CancellationToken.None);
        // The `with` copy changes only the password, so the failure can only come from the
        // credentials.
        var h = await Assert.ThrowsAsync<LobjectsHatasi>(() => w.GirisAsync(LogoWorkerOrtami.Ayar with { LogoParola = "yanlis" }, CancellationToken.None));
        Assert.Equal(LobjectsHatasi.IslemBasarisiz, h.Kod);
        Assert.Contains("LoginEx basarisiz", h.Message);
    }

    [Fact]
    public async Task Borc_fifo_kapanir_ve_geri_alinir_logo_tablolarindan_okunur()
    {
        // Closes customer 1's open items first-in first-out; the expectation states an open amount
        // of 1000 with sign 0 before the close.
        var kapama = await o.Cagirici.BorcKapatFifoAsync(LogoWorkerOrtami.Ayar, 1, new DateTime(2026, 1, 1), new DateTime(2026, 12, 31),
            new LogoPaytransBeklenen(CariRef: 1, Isaret: 0, Acik: 1000));
        Assert.True(kapama.Basarili, kapama.Hata);
        Assert.Equal("closed", kapama.Sonuc);
        // After closing, ref 1 shows 1000 paid and refs 3 and 4 show 800 + 200 = 1000 between
        // them.
        Assert.Equal([1000m, 800m, 200m], await OdenenAsync(1, 3, 4));

        // Repeating the same close with no expectation must report nochange, so closing
        // already-closed items changes nothing.
        var tekrar = await o.Cagirici.BorcKapatFifoAsync(LogoWorkerOrtami.Ayar, 1, new DateTime(2026, 1, 1), new DateTime(2026, 12, 31));
        Assert.Equal("nochange", tekrar.Sonuc);

        var geri = await o.Cagirici.BorcKapamaGeriAlAsync(LogoWorkerOrtami.Ayar, 1, new LogoPaytransBeklenen(CariRef: 1, Isaret: 0));
        Assert.True(geri.Basarili, geri.Hata);
        Assert.Equal("rolledback", geri.Sonuc);
        // Rollback resets all three rows to 0, undoing the close in full.
        Assert.Equal([0m, 0m, 0m], await OdenenAsync(1, 3, 4));
    }

    [Fact]
    public async Task Stok_karti_yazilir_bulunur_guncellenir_silinir()
    {
        // Builds the card with the same code each time, so the second write hits the existing card
        // and only the name changes.
        LogoStokKart Kart(string ad) => new()
        {
            Kod = "STK-T1", Ad = ad, KdvOrani = 20m, OzelKod1 = "OK1",
            Barkodlar = [new LogoStokBarkodu("8690000000001", "AD")], SatisFiyati = new LogoStokFiyati(12.5m, 0, true, "AD"),
        };
        // LogicalRef above 0 shows that a new card was created.
        var yaz = await o.Cagirici.StokYazAsync(LogoWorkerOrtami.Ayar, Kart("Deneme Stok"));
        Assert.True(yaz.Basarili && yaz.LogicalRef > 0, yaz.Hata);
        Assert.Equal(yaz.LogicalRef, (await o.Cagirici.StokBulAsync(LogoWorkerOrtami.Ayar, "STK-T1")).LogicalRef);
        // The same code again must take the update path, reported by Guncellendi.
        var guncelle = await o.Cagirici.StokYazAsync(LogoWorkerOrtami.Ayar, Kart("Yeni Ad"));
        Assert.True(guncelle.Guncellendi, guncelle.Hata);
        await using (var cn = new SqlConnection(o.Baglanti))
        {
            await cn.OpenAsync();
            // Reads the table directly to confirm that the new name was stored and that OzelKod1
            // was written to SPECODE.
            Assert.Equal("Yeni Ad|OK1", await new SqlCommand("SELECT NAME + '|' + SPECODE FROM LG_901_ITEMS WHERE CODE = 'STK-T1'", cn).ExecuteScalarAsync());
        }
        // After deletion a lookup by code must report not found.
        Assert.True((await o.Cagirici.StokSilAsync(LogoWorkerOrtami.Ayar, "STK-T1")).Basarili);
        Assert.False((await o.Cagirici.StokBulAsync(LogoWorkerOrtami.Ayar, "STK-T1")).Bulundu);
    }

    [Fact]
    public async Task Cari_kart_yazilir_bulunur_sorgulanir()
    {
        // Writes a new customer card, then finds it by code.
        var yaz = await o.Cagirici.CariYazAsync(LogoWorkerOrtami.Ayar, new LogoCariKart { Kod = "120.099", Unvan = "Yeni Cari A.S.", Tur = 1, EFaturaSenaryosu = 2 });
        Assert.True(yaz.Basarili, yaz.Hata);
        Assert.True((await o.Cagirici.CariBulAsync(LogoWorkerOrtami.Ayar, "120.099")).Bulundu);
        // Bir sayfadan (500) fazla cari: sayfalar ilerler, her cari bir kez gelir.
        await using (var cn = new SqlConnection(o.Baglanti))
        {
            await cn.OpenAsync();
            // One INSERT with 600 parameters adds codes 320.000 to 320.599 (D3 pads 7 to 007),
            // enough to spill past a 500-row page.
            var ekle = new SqlCommand("INSERT INTO LG_901_CLCARD (CODE, DEFINITION_) VALUES " + string.Join(",", Enumerable.Range(0, 600).Select(i => $"(@k{i}, 'Sayfa')")), cn);
            for (int i = 0; i < 600; i++) ekle.Parameters.AddWithValue($"@k{i}", $"320.{i:D3}");
            await ekle.ExecuteNonQueryAsync();
        }
        var hepsi = (await o.Cagirici.CarileriSorgulaAsync(LogoWorkerOrtami.Ayar)).Select(c => LobjectsJson.Str(c, "Code")).ToList();
        // Equal counts before and after Distinct mean no card was returned on two pages.
        Assert.Equal(hepsi.Count, hepsi.Distinct().Count());
        Assert.Equal(600, hepsi.Count(k => k!.StartsWith("320.")));
        Assert.Contains("120.099", hepsi);
        // The test never creates 120.001, so this checks that the loaded sample cards are listed
        // along with the new ones.
        Assert.Contains("120.001", hepsi);
    }

    [Fact]
    public async Task Muhasebe_fisi_yazilir_bulunur_iptal_edilir()
    {
        // A balanced slip: 150 debit on account 120 and 150 credit on account 600.
        var fis = new LogoMuhasebeFisi("MF-T1", new DateOnly(2026, 3, 10), 4,
            [new LogoMuhasebeFisSatiri("120", 150m, 0m, "borc"), new LogoMuhasebeFisSatiri("600", 0m, 150m, "alacak")], Aciklama: "deneme");
        var yaz = await o.Cagirici.MuhasebeFisiOlusturAsync(LogoWorkerOrtami.Ayar, fis);
        Assert.True(yaz.Basarili, yaz.Hata);
        var bul = await o.Cagirici.MuhasebeFisiBulAsync(LogoWorkerOrtami.Ayar, "MF-T1");
        Assert.True(bul.Bulundu);
        // The lookup must report both totals as 150 and 2 lines, matching the slip as written.
        Assert.Equal((150m, 150m, 2), (bul.ToplamBorc, bul.ToplamAlacak, bul.SatirSayisi));
        var iptal = await o.Cagirici.MuhasebeFisiIptalAsync(LogoWorkerOrtami.Ayar, "MF-T1");
        Assert.True(iptal.Basarili, iptal.Hata);
        // The cancelled slip can still be found and carries the Iptal flag.
        Assert.True((await o.Cagirici.MuhasebeFisiBulAsync(LogoWorkerOrtami.Ayar, "MF-T1")).Iptal);
    }

    [Fact]
    public async Task Numarasi_logodan_muhasebe_fisi_referansiyla_doner()
    {
        // Passes "~" as the number; the test then relies on the number handed back in Numara.
        var yaz = await o.Cagirici.MuhasebeFisiOlusturAsync(LogoWorkerOrtami.Ayar, new LogoMuhasebeFisi("~", new DateOnly(2026, 3, 11), 4,
            [new LogoMuhasebeFisSatiri("120", 90m, 0m, "borc"), new LogoMuhasebeFisSatiri("600", 0m, 90m, "alacak")]));
        Assert.True(yaz.Basarili && yaz.LogicalRef > 0, yaz.Hata);
        // Finding the slip by the returned number must give the same ref the write produced.
        Assert.Equal(yaz.LogicalRef, (await o.Cagirici.MuhasebeFisiBulAsync(LogoWorkerOrtami.Ayar, yaz.Numara!)).LogicalRef);
    }

    [Fact]
    public async Task Banka_fisi_onizlenir_olusturulur_silinir()
    {
        var fis = new LogoBankaFisi("BF-T1", new DateOnly(2026, 3, 12), "102.01",
            [new LogoBankaFisSatiri("120.001", 75m, "havale")], "deneme");
        // The preview must pass before creation; any problems are joined into the failure message.
        var onizle = await o.Cagirici.BankaFisiOnizleAsync(LogoWorkerOrtami.Ayar, fis);
        Assert.True(onizle.Basarili, string.Join(" · ", onizle.Sorunlar));
        var yaz = await o.Cagirici.BankaFisiOlusturAsync(LogoWorkerOrtami.Ayar, fis);
        Assert.True(yaz.Basarili, yaz.Hata);
        Assert.True((await o.Cagirici.BankaFisiBulAsync(LogoWorkerOrtami.Ayar, "BF-T1")).Bulundu);
        // Deletion is confirmed by the later lookup that no longer finds the slip.
        var sil = await o.Cagirici.BankaFisiSilAsync(LogoWorkerOrtami.Ayar, "BF-T1");
        Assert.True(sil.Basarili, sil.Neden);
        Assert.False((await o.Cagirici.BankaFisiBulAsync(LogoWorkerOrtami.Ayar, "BF-T1")).Bulundu);
    }

    [Fact]
    public async Task Irsaliye_olusturulur_faturalanir_fatura_geri_alinir()
    {
        await using (var cn = new SqlConnection(o.Baglanti))
        {
            await cn.OpenAsync();
            // The stock item is inserted directly so that the dispatch line's code STK-IRS exists
            // with 20% VAT.
            await new SqlCommand("INSERT INTO LG_901_ITEMS (CODE, NAME, VAT) VALUES ('STK-IRS', 'Irsaliye Stok', 20)", cn).ExecuteNonQueryAsync();
        }
        var irs = await o.Cagirici.IrsaliyeOlusturAsync(LogoWorkerOrtami.Ayar,
            new LogoIrsaliye(LogoIrsaliyeTuru.Satis, "120.003", [new LogoIrsaliyeSatiri("STK-IRS", 2, 50m, 20m)], new DateOnly(2026, 3, 15), "IRS-T1"));
        Assert.True(irs.Basarili, irs.Hata);
        int irsRef = irs.LogicalRef!.Value;

        var onizle = await o.Cagirici.IrsaliyeFaturaOnizleAsync(LogoWorkerOrtami.Ayar, LogoIrsaliyeTuru.Satis, [irsRef]);
        Assert.True(onizle.Uygun, string.Join(" · ", onizle.Sorunlar) + onizle.Hata);
        // Net 2 × 50 = 100, VAT 100 × 20% = 20, gross 100 + 20 = 120.
        Assert.Equal((100m, 20m, 120m), (onizle.Net, onizle.Kdv, onizle.Brut));

        var fatura = await o.Cagirici.IrsaliyedenFaturaAsync(LogoWorkerOrtami.Ayar,
            new LogoIrsaliyeFaturalama(LogoIrsaliyeTuru.Satis, [irsRef], new DateOnly(2026, 3, 16), "FT-T1"));
        Assert.True(fatura.Basarili, fatura.Hata);
        var faturali = await o.Cagirici.IrsaliyeFaturaOnizleAsync(LogoWorkerOrtami.Ayar, LogoIrsaliyeTuru.Satis, [irsRef]);
        // Once invoiced, the same dispatch is no longer eligible, so it cannot be invoiced twice.
        Assert.False(faturali.Uygun);

        // Rollback needs both the invoice ref and the dispatch refs it covered; afterwards the
        // dispatch is eligible again.
        var geri = await o.Cagirici.IrsaliyeFaturasiGeriAlAsync(LogoWorkerOrtami.Ayar, LogoIrsaliyeTuru.Satis, fatura.FaturaRef!.Value, [irsRef]);
        Assert.True(geri.Basarili, geri.Hata);
        Assert.True((await o.Cagirici.IrsaliyeFaturaOnizleAsync(LogoWorkerOrtami.Ayar, LogoIrsaliyeTuru.Satis, [irsRef])).Uygun);
    }

    [Fact]
    public async Task Kart_farki_gosterilir_guncelleme_yazilir()
    {
        // Asks to set only TAXOFFICE on customer card 120.005.
        var istek = new LogoKartGuncelleme(LogoKartTuru.Cari, "120.005", null, new Dictionary<string, string> { ["TAXOFFICE"] = "KADIKOY" });
        var fark = await o.Cagirici.KartFarkiAsync(LogoWorkerOrtami.Ayar, istek);
        // The diff runs as a dry run (Kuru) and must find exactly one changed field.
        Assert.True(fark.Basarili && fark.Kuru, fark.Hata);
        Assert.Equal(1, fark.DegisenSayisi);
        var yaz = await o.Cagirici.KartGuncelleAsync(LogoWorkerOrtami.Ayar, istek);
        Assert.True(yaz.Basarili && yaz.Yazildi, yaz.Hata);
        // Zero changes after the write confirms that the value was stored.
        Assert.Equal(0, (await o.Cagirici.KartFarkiAsync(LogoWorkerOrtami.Ayar, istek)).DegisenSayisi);
    }

    [Fact]
    public async Task Fatura_satiri_hesap_kodu_farki_gosterilir_ve_yazilir()
    {
        int faturaRef, satirRef;
        await using (var cn = new SqlConnection(o.Baglanti))
        {
            await cn.OpenAsync();
            // Inserts an invoice header directly; OUTPUT INSERTED.LOGICALREF returns the new ref
            // in the same statement.
            faturaRef = Convert.ToInt32(await new SqlCommand(
                "INSERT INTO LG_901_01_INVOICE (TRCODE, FICHENO, DATE_, CLIENTREF, NETTOTAL, TOTALVAT, GROSSTOTAL) OUTPUT INSERTED.LOGICALREF " +
                "VALUES (1, 'AF-T1', '2026-03-20 00:00:00.0000000', 2, 100, 20, 120)", cn).ExecuteScalarAsync());
            // One line with ACCOUNTREF 1; the diff below expects that ref to show as account 120.
            var k = new SqlCommand("INSERT INTO LG_901_01_STLINE (LINETYPE, TRCODE, INVOICEREF, INVOICELNNO, ACCOUNTREF, AMOUNT, PRICE, TOTAL) " +
                "OUTPUT INSERTED.LOGICALREF VALUES (0, 1, @f, 1, 1, 1, 100, 100)", cn);
            k.Parameters.AddWithValue("@f", faturaRef);
            satirRef = Convert.ToInt32(await k.ExecuteScalarAsync());
        }
        // Requests only a change of the line's account to 600, leaving the other fields null.
        var istek = new LogoFaturaKodlama(faturaRef, [LogoFaturaSatirKodu.Kur(satirRef, "600", null, null)], "AF-T1");
        var fark = await o.Cagirici.FaturaSatirFarkiAsync(LogoWorkerOrtami.Ayar, istek);
        Assert.True(fark.Basarili, fark.Hata);
        // Only the entries marked changed are compared, and the single one must be ACCOUNT going
        // from 120 to 600.
        Assert.Equal([("ACCOUNT", "120", "600")], fark.Farklar.Where(f => f.Durum == "changed").Select(f => (f.Alan, f.Eski, f.Yeni)));
        var yaz = await o.Cagirici.FaturaSatirGuncelleAsync(LogoWorkerOrtami.Ayar, istek);
        Assert.True(yaz.Basarili && yaz.Yazildi, yaz.Hata);
        // After writing, the same request yields no changed entries.
        Assert.Empty((await o.Cagirici.FaturaSatirFarkiAsync(LogoWorkerOrtami.Ayar, istek)).Farklar.Where(f => f.Durum == "changed"));
    }
}
