/*
 * Tests the JSON-RPC client LobjectsWorker against a fake worker over in-memory streams. Each test
 * first starts a call; YanitlaAsync on the worker end then reads that one framed request and
 * writes a reply carrying the same id, and only after that is the call awaited. A call that gets
 * no reply would keep waiting, so calls rejected before sending are awaited directly. The
 * assertions pin down method names, parameter names and their order, and how replies, error
 * objects and a closed stream become results or LobjectsHatasi.
 */
using System.IO.Pipelines;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Erp.Logo;
using Erp.Logo.Lobjects;
using Xunit;

namespace BorcTakip.Tests.ErpLogoLobjects;

/// <summary>İstemci ile sahte worker arasında iki yönlü bellek akışı: iki Pipe, her uçta biri okunur biri yazılır.</summary>
internal sealed class BellekAkisi(PipeReader okur, PipeWriter yazar) : Stream
{
    private readonly Stream _oku = okur.AsStream(), _yaz = yazar.AsStream();
    public static (Stream Istemci, Stream Worker) Cift()
    {
        Pipe a = new(), b = new();
        // The client reads pipe a and writes pipe b, and the worker reads b and writes a, so each
        // side's writes arrive at the other side's reads.
        return (new BellekAkisi(a.Reader, b.Writer), new BellekAkisi(b.Reader, a.Writer));
    }
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override int Read(byte[] b, int o, int n) => _oku.Read(b, o, n);
    public override ValueTask<int> ReadAsync(Memory<byte> m, CancellationToken ct = default) => _oku.ReadAsync(m, ct);
    public override void Write(byte[] b, int o, int n) => _yaz.Write(b, o, n);
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> m, CancellationToken ct = default) => _yaz.WriteAsync(m, ct);
    public override void Flush() => _yaz.Flush();
    public override Task FlushAsync(CancellationToken ct) => _yaz.FlushAsync(ct);
    public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
    public override void SetLength(long v) => throw new NotSupportedException();
    /// <summary>
    /// Disposing closes both pipe ends; the last test relies on this to make the client see the
    /// connection end.
    /// </summary>
    protected override void Dispose(bool d) { if (d) { _oku.Dispose(); _yaz.Dispose(); } }
}

public class LobjectsRpcTestleri
{
    /// <summary>
    /// LoginUzantisi has surrounding spaces so the login test can check that the value is sent
    /// trimmed.
    /// </summary>
    private static readonly LogoBaglantiAyari Ayar = new()
    {
        Kanal = "LObjects", Firma = 901, Donem = 1, LogoKullanici = "LOGO", LogoParola = "x", LoginUzantisi = " LP ",
        SqlSunucu = "127.0.0.1,14330", SqlVeritabani = "LOGO",
    };

    /// <summary>Worker tarafı: bir istek okur, yanıtı (result ya da error) yazar, isteği döner.</summary>
    private static async Task<JsonObject> YanitlaAsync(Stream w, Func<JsonObject, JsonObject> yanit)
    {
        // Reads exactly one frame, so the call under test must already be started or this keeps
        // waiting; the reply reuses the request's id read as a string.
        var istek = JsonNode.Parse((await LobjectsCerceve.OkuAsync(w, CancellationToken.None))!)!.AsObject();
        var zarf = yanit(istek);
        zarf["jsonrpc"] = "2.0";
        zarf["id"] = istek["id"]!.GetValue<string>();
        await LobjectsCerceve.YazAsync(w, zarf.ToJsonString(), CancellationToken.None);
        return istek;
    }

    /// <summary>Yazma lisansı kapısının arkasından, worker'a doğrudan giden çağırıcı.</summary>
    private sealed class DogrudanCagirici(LobjectsWorker w) : ILobjectsCagirici
    {
        /// <summary>
        /// The settings argument is ignored, and the typed helpers called on this instance reach
        /// the worker only through this method.
        /// </summary>
        public Task<JsonElement> CagirAsync(LogoBaglantiAyari a, string metod, object? prm, CancellationToken ct = default) =>
            w.CagirAsync(metod, prm, ct);
    }

    [Fact]
    public async Task Giris_sozlesmenin_adlariyla_gider_basarisiz_giris_hata_verir()
    {
        var (i, w) = BellekAkisi.Cift();
        await using var worker = LobjectsWorker.AkistanKur(i);

        var giris = worker.GirisAsync(Ayar, CancellationToken.None);
        var istek = await YanitlaAsync(w, _ => new() { ["result"] = new JsonObject { ["Success"] = true } });
        await giris;
        Assert.Equal("lobjects.login", (string?)istek["method"]);
        var p = istek["params"]!;
        // The settings map to contract names: the extension " LP " goes out as "LP", and the SQL
        // fields are combined into a connection string.
        Assert.Equal(("LOGO", 901, 1, "LP"), ((string?)p["UserName"], (int)p["FirmNumber"]!, (int)p["PeriodNumber"]!, (string?)p["LobjectsExtension"]));
        Assert.Contains("Initial Catalog=LOGO", (string?)p["LogoSqlConnectionString"]);

        var red = worker.GirisAsync(Ayar, CancellationToken.None);
        await YanitlaAsync(w, _ => new() { ["result"] = new JsonObject { ["Success"] = false, ["ErrorMessage"] = "Parola yanlış" } });
        // A reply with Success false is not a transport error: it surfaces as IslemBasarisiz, with
        // the worker's ErrorMessage appended to a fixed prefix.
        var h = await Assert.ThrowsAsync<LobjectsHatasi>(() => red);
        Assert.Equal((LobjectsHatasi.IslemBasarisiz, "Logo girişi başarısız: Parola yanlış"), (h.Kod, h.Message));

        // No reply is written here, so the empty extension must be rejected before anything is
        // sent.
        var eksik = await Assert.ThrowsAsync<LobjectsHatasi>(() => worker.GirisAsync(Ayar with { LoginUzantisi = "" }, CancellationToken.None));
        Assert.Equal(LobjectsHatasi.GecersizParametre, eksik.Kod);
    }

    [Fact]
    public async Task Borc_kapama_istegi_ve_sonucu_worker_adlariyla()
    {
        var (i, w) = BellekAkisi.Cift();
        await using var worker = LobjectsWorker.AkistanKur(i);
        var c = new DogrudanCagirici(worker);

        // The 13:05 start time is sent as midnight, 2026-01-01T00:00:00, and LogoPaytransBeklenen
        // becomes ExpectedCardRef, ExpectedSign, ExpectedOpen and ExpectedCurrency.
        var kapama = c.BorcKapatFifoAsync(Ayar, 3, new DateTime(2026, 1, 1, 13, 5, 0), new DateTime(2026, 3, 31),
            new LogoPaytransBeklenen(1, 1, 800m, "0"));
        var istek = await YanitlaAsync(w, _ => new()
        {
            ["result"] = JsonNode.Parse("""
                {"Success":true,"Outcome":"closed","ClosedAmount":800.0,"Checks":["sign ok"],
                 "Before":{"Ref":3,"CardRef":1,"Sign":1,"Total":800,"Paid":0,"Cancelled":false,"Currency":"0"},
                 "ChangedRows":[{"Ref":3,"Sign":1,"PaidBefore":0,"PaidAfter":800},{"Ref":1,"Sign":0,"PaidBefore":0,"PaidAfter":800}]}
                """)!,
        });
        var s = await kapama;
        Assert.Equal("lobjects.debt.close_fifo", (string?)istek["method"]);
        // The params are compared as an exact JSON string, so property order and number formatting
        // are part of the contract.
        Assert.Equal("""{"TransRef":3,"StartDate":"2026-01-01T00:00:00","EndDate":"2026-03-31T00:00:00","ExpectedCardRef":1,"ExpectedSign":1,"ExpectedOpen":800,"ExpectedCurrency":"0"}""",
            istek["params"]!.ToJsonString());
        Assert.True(s.Basarili);
        // ClosedAmount, Before.CardRef and ChangedRows map to KapananTutar, Once.CariRef and
        // DegisenSatirlar.
        Assert.Equal((800m, 1L, 2), (s.KapananTutar, s.Once!.CariRef, s.DegisenSatirlar.Count));
        Assert.Equal(800m, s.DegisenSatirlar[1].OdenenSonra);

        var geri = c.BorcKapamaGeriAlAsync(Ayar, 3);
        istek = await YanitlaAsync(w, _ => new() { ["result"] = new JsonObject { ["Success"] = true, ["Outcome"] = "nochange" } });
        Assert.Equal("lobjects.debt.rollback", (string?)istek["method"]);
        Assert.Equal(3, (int)istek["params"]!["TransRef"]!);
        // Success true with Outcome nochange still gives Basarili false, so the outcome decides
        // the result and not only Success.
        Assert.False((await geri).Basarili);

        // A zero TransRef, and a start date after the end date, are rejected before sending,
        // because no reply is written for either.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => c.BorcKapatFifoAsync(Ayar, 0, DateTime.Today, DateTime.Today));
        await Assert.ThrowsAsync<ArgumentException>(() => c.BorcKapatFifoAsync(Ayar, 3, new DateTime(2026, 2, 1), new DateTime(2026, 1, 1)));
    }

    [Fact]
    public async Task Diger_govdeler_sozlesmenin_adlarini_tasir()
    {
        var (i, w) = BellekAkisi.Cift();
        await using var worker = LobjectsWorker.AkistanKur(i);
        var c = new DogrudanCagirici(worker);
        JsonObject Tamam(JsonObject _) => new() { ["result"] = new JsonObject { ["Success"] = true } };

        // A null voucher number goes out as ~, dates go out as yyyy-MM-dd, and each line's Valor
        // becomes its DueDate.
        var t = c.BankaFisiOlusturAsync(Ayar, new LogoBankaFisi(null, new DateOnly(2026, 1, 5), "102.01", [new("120.001", 10m, Valor: new DateOnly(2026, 2, 1))]));
        var p = (await YanitlaAsync(w, Tamam))["params"]!;
        await t;
        Assert.Equal(("~", "2026-01-05", "102.01", 4), ((string?)p["Number"], (string?)p["Date"], (string?)p["BankAccountCode"], (int)p["TrCode"]!));
        Assert.Equal(("120.001", "2026-02-01"), ((string?)p["Lines"]![0]!["ArpCode"], (string?)p["Lines"]![0]!["DueDate"]));

        var sil = c.StokSilAsync(Ayar, "STK01", bagliKayitlar: true);
        p = (await YanitlaAsync(w, Tamam))["params"]!;
        await sil;
        Assert.Equal("""{"Code":"STK01","Cascade":true}""", p.ToJsonString());

        var kod = c.FaturaSatirGuncelleAsync(Ayar, new LogoFaturaKodlama(7, [LogoFaturaSatirKodu.Kur(70, "770", null, null)]));
        p = (await YanitlaAsync(w, Tamam))["params"]!;
        await kod;
        // The account field built with Kur appears under ACCOUNT in the line's Fields.
        Assert.Equal((7, "770"), ((int)p["InvoiceRef"]!, (string?)p["Lines"]![0]!["Fields"]!["ACCOUNT"]));

        var fis = c.MuhasebeFisiOlusturAsync(Ayar, new LogoMuhasebeFisi("M1", new DateOnly(2026, 1, 5), 4,
            [new("120", 10m, 0m), new("600", 0m, 10m)]));
        // LogicalRef is read from the reply's Voucher.Extensions entry LOBJECTS:LOGICALREF, which
        // is 55 here.
        var gl = await YanitlaAsync(w, _ => new() { ["result"] = JsonNode.Parse("""{"Success":true,"Voucher":{"Number":"M1","Extensions":{"LOBJECTS:LOGICALREF":{"Value":55}}}}""")! });
        Assert.Equal((true, 4, "600"), ((bool)gl["params"]!["ForceCreate"]!, (int)gl["params"]!["Voucher"]!["Type"]!, (string?)gl["params"]!["Voucher"]!["Lines"]![1]!["AccountCode"]));
        Assert.Equal(55, (await fis).LogicalRef);

        // Debit 10 against credit 0 is caught locally: no frame is answered, and the error comes
        // back in Hata instead of as an exception.
        var dengesiz = await c.MuhasebeFisiOlusturAsync(Ayar, new LogoMuhasebeFisi(null, new DateOnly(2026, 1, 5), 4, [new("120", 10m, 0m)]));
        Assert.Contains("eşit değil", dengesiz.Hata);
    }

    [Fact]
    public async Task Hata_yaniti_cerceve_ve_kopan_baglanti()
    {
        var (i, w) = BellekAkisi.Cift();
        await using var worker = LobjectsWorker.AkistanKur(i);

        var ping = worker.CagirAsync("worker.ping", new { }, CancellationToken.None);
        // Code -32001 becomes OturumYok with WorkerYenilenmeli set, and the message is taken from
        // error.message.
        await YanitlaAsync(w, _ => new() { ["error"] = new JsonObject { ["code"] = -32001, ["message"] = "Login degil" } });
        var h = await Assert.ThrowsAsync<LobjectsHatasi>(() => ping);
        Assert.True(h.WorkerYenilenmeli);
        Assert.Equal((LobjectsHatasi.OturumYok, "Login degil"), (h.Kod, h.Message));
        // Sayı olmayan hata kodu iç hata sayılır; bağlantı açık kalır.
        var metinKod = worker.CagirAsync("worker.ping", new { }, CancellationToken.None);
        await YanitlaAsync(w, _ => new() { ["error"] = new JsonObject { ["code"] = "x", ["message"] = "kod metin" } });
        Assert.Equal(LobjectsHatasi.IcHata, (await Assert.ThrowsAsync<LobjectsHatasi>(() => metinKod)).Kod);

        // Çok baytlı UTF-8 gövde uzunluğu bayt olarak yazılır ve okunur.
        var metin = "çağrı — ığüşöÇ";
        var cagri = worker.CagirAsync("lobjects.arp.get", new { Code = metin }, CancellationToken.None);
        await YanitlaAsync(w, r => new() { ["result"] = new JsonObject { ["Found"] = true, ["Geri"] = (string?)r["params"]!["Code"] } });
        Assert.Equal(metin, (await cagri).GetProperty("Geri").GetString());

        // OkuAsync does not accept a header named X-Length as the length header and throws
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            LobjectsCerceve.OkuAsync(new MemoryStream(Encoding.ASCII.GetBytes("X-Length: 2\r\n\r\n{}")), CancellationToken.None));

        // The request is read so the call is in flight, and then the worker end is closed. The
        // pending call fails with a message containing kapandı, and Canli turns false.
        var bekleyen = worker.CagirAsync("worker.ping", new { }, CancellationToken.None);
        await LobjectsCerceve.OkuAsync(w, CancellationToken.None);
        w.Dispose();
        Assert.Contains("kapandı", (await Assert.ThrowsAsync<LobjectsHatasi>(() => bekleyen)).Message);
        Assert.False(worker.Canli);
    }

    [Fact]
    public void Defter_kayit_numarasini_worker_yanitindan_okur()
    {
        // KayitNo prefers Number and falls back to LogicalRef as text. Siniflandir treats code 0
        // as a temporary error and IslemBasarisiz as a permanent one.
        Assert.Equal("B-0009", DefterliLobjectsCagirici.KayitNo(JsonDocument.Parse("""{"Success":true,"Number":"B-0009","LogicalRef":12}""").RootElement));
        Assert.Equal("12", DefterliLobjectsCagirici.KayitNo(JsonDocument.Parse("""{"Success":true,"LogicalRef":12}""").RootElement));
        Assert.Equal(LogoYazmaDurumu.GeciciHata, DefterliLobjectsCagirici.Siniflandir(new LobjectsHatasi(0, "koptu")));
        Assert.Equal(LogoYazmaDurumu.KaliciHata, DefterliLobjectsCagirici.Siniflandir(new LobjectsHatasi(LobjectsHatasi.IslemBasarisiz, "red")));
    }
}
