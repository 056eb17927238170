/*
 * Tests the identity service end to end against a SQL user store built in a fresh database for
 * each test. The setup helper wires the store, reset tokens, the SQL-backed companion, a sender
 * that collects e-mails into a list and a hand-advanced clock into one service. The seeding helper
 * then adds an admin and an ordinary user with the same password. Tests cover login and lockout,
 * the two-step ticket, one-use reset links, security stamps that end old sessions, password rules,
 * and user editing with the last admin protected.
 */
using System.Security.Claims;
using Calsalor.Blazor.Auth;
using Calsalor.Blazor.Auth.Sql;
using Microsoft.AspNetCore.DataProtection;
using BorcTakip.Tests.Ortak;
using Xunit;

namespace BorcTakip.Tests.CalsalorBlazorAuth;

/// <summary>019'un kimlik servisi, 010'un SQL kullanıcı deposuyla SQL stand-in üzerinde.</summary>
public class KimlikServisiTestleri : IClassFixture<SqlSunucuFixture>
{
    /// <summary>
    /// Meets the password rules checked below: upper case, digit and special character.
    /// </summary>
    private const string Parola = "Dogru-Parola1";
    private readonly SqlSunucuFixture _sql;
    /// <summary>
    /// xUnit builds a new class instance per test, so each test has its own clock shared by the
    /// service and the assertions.
    /// </summary>
    private readonly ElleSaat _saat = new();
    /// <summary>
    /// Keys live only in memory, so tickets and reset tokens made here can be read only through
    /// this provider instance.
    /// </summary>
    private readonly IDataProtectionProvider _koruma = new EphemeralDataProtectionProvider();
    private readonly CalsalorKimlikSecenekleri _secenekler = new() { Roller = [CalsalorKimlikMetinleri.YONETICI, "Kullanici"], DemoAcik = false };
    /// <summary>
    /// Sent messages pile up here; the reset test reads its link from the text body.
    /// </summary>
    private readonly List<CalsalorEposta> _giden = new();

    public KimlikServisiTestleri(SqlSunucuFixture sql) => _sql = sql;

    private (CalsalorKimlikServisi Servis, CalsalorSqlKullaniciDeposu Depo) Kur()
    {
        // Each call gets its own database, so no users are shared across tests; the same prefix
        // goes to both SQL-backed components.
        string cs = _sql.YeniVeritabani("Kimlik"), onek = "T";
        var depo = new CalsalorSqlKullaniciDeposu(() => cs, onek);
        var servis = new CalsalorKimlikServisi(depo, _secenekler, new CalsalorSifirlamaJetonu(_koruma, _secenekler),
            new CalsalorSqlKimlikDenetimi(() => cs, onek), new ToplayanGonderici(_giden), _saat);
        return (servis, depo);
    }

    private static async Task YoneticiVeAliAsync(CalsalorKimlikServisi s)
    {
        // true marks a new record that is saved with the given initial password.
        Assert.True((await s.KaydetAsync(new CalsalorKullanici { KullaniciAdi = "yonetici", Roller = [CalsalorKimlikMetinleri.YONETICI] }, true, Parola, "test")).Basarili);
        Assert.True((await s.KaydetAsync(new CalsalorKullanici { KullaniciAdi = "ali", Eposta = "ali@ornek.test", Roller = ["Kullanici"] }, true, Parola, "test")).Basarili);
    }

    [Fact]
    public async Task Giris_dogru_parolayla_acilir_yanlista_ve_bilinmeyende_reddedilir()
    {
        var (s, _) = Kur();
        await YoneticiVeAliAsync(s);

        // The username is trimmed, and a newly created account is flagged to change its password.
        var dogru = await s.GirisAsync(" ali ", Parola, "127.0.0.1");
        Assert.True(dogru.Basarili);
        Assert.True(dogru.ParolaDegismeli);
        // A wrong password and an unknown user return the same code.
        Assert.Equal("GecersizBilgi", (await s.GirisAsync("ali", "Yanlis-Parola1", null)).Hata);
        Assert.Equal("GecersizBilgi", (await s.GirisAsync("yok", Parola, null)).Hata);
    }

    [Fact]
    public async Task Esikteki_hatali_deneme_kilitler_kilit_bitince_giris_acilir()
    {
        var (s, depo) = Kur();
        await YoneticiVeAliAsync(s);

        // Every attempt below the threshold fails as an ordinary bad login; the attempt that
        // reaches the threshold locks the account.
        for (int i = 1; i < _secenekler.KilitEsigi; i++)
            Assert.Equal("GecersizBilgi", (await s.GirisAsync("ali", "Yanlis-" + i, null)).Hata);
        var kilit = await s.GirisAsync("ali", "Yanlis-son", null);
        Assert.Equal("Kilitli", kilit.Hata);
        // The lock ends exactly at the clock's current time plus the lock duration.
        Assert.Equal(_saat.Simdi + _secenekler.KilitSuresi, kilit.KilitBitisUtc);
        Assert.Equal("Kilitli", (await s.GirisAsync("ali", Parola, null)).Hata);   // doğru parola da kilitte reddedilir
        // The failure counter is back to zero once the lock is set, and even the right password is
        // refused while locked.
        Assert.Equal(0, (await depo.BulAsync("ali"))!.HataliGirisSayisi);

        // One second after the lock ends, login succeeds and the stored lock end is cleared.
        _saat.Simdi += _secenekler.KilitSuresi + TimeSpan.FromSeconds(1);
        Assert.True((await s.GirisAsync("ali", Parola, null)).Basarili);
        Assert.Null((await depo.BulAsync("ali"))!.KilitBitisUtc);
    }

    [Fact]
    public async Task Ikinci_adim_bileti_tasinir_yanlis_kod_sayilir_parola_degisince_bilet_gecersiz()
    {
        var (s, depo) = Kur();
        await YoneticiVeAliAsync(s);
        var ali = (await s.GirisAsync("ali", Parola, null)).Kullanici!;
        var biletler = new CalsalorIkinciAdimBileti(_koruma);
        // The ticket carries user name, security stamp, return path and remember flag; the
        // protocol-relative return "//kotu.example" comes back as "/".
        var (ad, damga, donus, hatirla) = biletler.Coz(biletler.Uret(ali, "//kotu.example", true))!.Value;
        Assert.Equal(("ali", "/", true), (ad, donus, hatirla));
        // A string that cannot be unprotected gives null instead of throwing.
        Assert.Null(biletler.Coz("kurcalanmis"));

        var adim = new SabitKod("246810");
        // A wrong code counts as one failed attempt. Spaces around the right code are trimmed
        // before SabitKod's exact comparison.
        Assert.Equal("KodHatali", (await s.IkinciAdimAsync(ad, damga, "111111", adim, null)).Hata);
        Assert.Equal(1, (await depo.BulAsync("ali"))!.HataliGirisSayisi);
        Assert.True((await s.IkinciAdimAsync(ad, damga, " 246810 ", adim, null)).Basarili);

        // Changing the password changes the stamp, so the ticket holding the old stamp is refused.
        Assert.True((await s.ParolaDegistirAsync("ali", Parola, "Yeni-Parola2", "Yeni-Parola2")).Basarili);
        Assert.Equal("JetonGecersiz", (await s.IkinciAdimAsync(ad, damga, "246810", adim, null)).Hata);
    }

    [Fact]
    public async Task Sifirlama_baglantisi_bir_kez_kullanilir()
    {
        var (s, depo) = Kur();
        await YoneticiVeAliAsync(s);

        // The link builder receives the raw token. Sending finishes through SonGonderim, which is
        // awaited before the list is read.
        await s.SifremiUnuttumAsync("ali@ornek.test", "10.0.0.1", j => "http://uygulama/sifre-sifirla?t=" + j);
        await s.SonGonderim;
        var eposta = Assert.Single(_giden);
        Assert.Equal("ali@ornek.test", eposta.Alici);
        // The token is everything after ?t= up to the end of that line of the text body.
        string jeton = eposta.MetinGovde.Split("?t=")[1].Split('\n')[0].Trim();

        Assert.True(await s.JetonGecerliMiAsync(jeton));
        // A too-short password fails with only the length error and leaves the token usable.
        Assert.Equal([CalsalorKimlikHata.ParolaKisa], (await s.SifirlaAsync(jeton, "Ks-1", "Ks-1", null)).Hatalar);
        Assert.True((await s.SifirlaAsync(jeton, "Sifirlanan-3", "Sifirlanan-3", null)).Basarili);
        // A successful reset clears the must-change flag, and the same token is refused when used
        // again.
        Assert.False((await depo.BulAsync("ali"))!.ParolaDegismeli);
        Assert.Equal(["JetonGecersiz"], (await s.SifirlaAsync(jeton, "Baska-Parola4", "Baska-Parola4", null)).Hatalar);
        Assert.True((await s.GirisAsync("ali", "Sifirlanan-3", null)).Basarili);

        // An unknown address sends nothing, so the list still holds only the first message.
        await s.SifremiUnuttumAsync("bilinmeyen@ornek.test", "10.0.0.1", j => j);   // bilinmeyen hesaba gönderim yok
        await s.SonGonderim;
        Assert.Single(_giden);
    }

    [Fact]
    public async Task Parola_degisince_damga_degisir_eski_oturum_duser()
    {
        var (s, _) = Kur();
        await YoneticiVeAliAsync(s);
        var ali = (await s.GirisAsync("ali", Parola, null)).Kullanici!;
        // The principal carries the stamp from login, and OturumGecerliMiAsync compares it with
        // the stored one.
        ClaimsPrincipal oturum = s.PrincipalOlustur(ali, "Cookies");
        Assert.True(await s.OturumGecerliMiAsync(oturum));

        await s.GirisAsync("ali", "Yanlis-Parola1", null);   // hatalı giriş damgayı değiştirmez
        Assert.True(await s.OturumGecerliMiAsync(oturum));

        // Each call breaks one rule and gets only that code. The all-lowercase password breaks
        // three policy rules, reported as upper case, digit, special.
        Assert.Equal(["MevcutParolaYanlis"], (await s.ParolaDegistirAsync("ali", "Yanlis-Parola1", "Yeni-Parola2", "Yeni-Parola2")).Hatalar);
        Assert.Equal(["ParolalarUyusmuyor"], (await s.ParolaDegistirAsync("ali", Parola, "Yeni-Parola2", "Yeni-Parola3")).Hatalar);
        Assert.Equal(["ParolaAyni"], (await s.ParolaDegistirAsync("ali", Parola, Parola, Parola)).Hatalar);
        Assert.Equal([CalsalorKimlikHata.ParolaBuyukHarf, CalsalorKimlikHata.ParolaRakam, CalsalorKimlikHata.ParolaOzel],
            (await s.ParolaDegistirAsync("ali", Parola, "kucukharfler", "kucukharfler")).Hatalar);
        Assert.True((await s.ParolaDegistirAsync("ali", Parola, "Yeni-Parola2", "Yeni-Parola2")).Basarili);
        // After the change the old session is invalid and the old password no longer logs in.
        Assert.False(await s.OturumGecerliMiAsync(oturum));
        Assert.Equal("GecersizBilgi", (await s.GirisAsync("ali", Parola, null)).Hata);
        Assert.True((await s.GirisAsync("ali", "Yeni-Parola2", null)).Basarili);
    }

    [Fact]
    public async Task Kullanici_eklenir_duzenlenir_silinir_son_yonetici_korunur()
    {
        var (s, depo) = Kur();
        await YoneticiVeAliAsync(s);

        // User names are unique regardless of case.
        Assert.Equal(["KullaniciVar"], (await s.KaydetAsync(new CalsalorKullanici { KullaniciAdi = "ALI" }, true, Parola, "test")).Hatalar);
        var duzen = (await depo.BulAsync("ali"))!.Kopya();
        // Roles are deduplicated without regard to case, keeping the first spelling; groups are
        // trimmed and blank ones dropped.
        duzen.Roller = ["Kullanici", "kullanici", CalsalorKimlikMetinleri.YONETICI];
        duzen.Gruplar = [" Satis ", ""];
        Assert.True((await s.KaydetAsync(duzen, false, null, "yonetici")).Basarili);
        var ali = (await depo.BulAsync("ali"))!;
        Assert.Equal(["Kullanici", CalsalorKimlikMetinleri.YONETICI], ali.Roller);
        Assert.Equal(["Satis"], ali.Gruplar);

        Assert.True((await s.SilAsync("ali", "yonetici")).Basarili);
        Assert.Null(await depo.BulAsync("ali"));
        // The only admin can neither be deleted nor deactivated; both attempts answer SonYonetici.
        Assert.Equal(["SonYonetici"], (await s.SilAsync("yonetici", "yonetici")).Hatalar);
        var pasif = (await depo.BulAsync("yonetici"))!.Kopya();
        pasif.AktifMi = false;
        Assert.Equal(["SonYonetici"], (await s.KaydetAsync(pasif, false, null, "yonetici")).Hatalar);
        // Deleting a user that is already gone reports KullaniciYok.
        Assert.Equal(["KullaniciYok"], (await s.SilAsync("ali", "yonetici")).Hatalar);
    }

    /// <summary>
    /// Always asks for a second step and accepts only the exact code string.
    /// </summary>
    private sealed class SabitKod(string kod) : ICalsalorIkinciAdim
    {
        public Task<bool> GerekliMiAsync(CalsalorKullanici kullanici, CancellationToken ct = default) => Task.FromResult(true);
        public Task<bool> DogrulaAsync(CalsalorKullanici kullanici, string girilen, CancellationToken ct = default) => Task.FromResult(girilen == kod);
    }

    /// <summary>
    /// Locks the shared list because the service hands sends off to a task the test awaits later.
    /// </summary>
    private sealed class ToplayanGonderici(List<CalsalorEposta> liste) : ICalsalorEpostaGonderici
    {
        public Task GonderAsync(CalsalorEposta eposta, CancellationToken ct = default) { lock (liste) liste.Add(eposta); return Task.CompletedTask; }
    }
}

/// <summary>Elle ilerletilen saat.</summary>
public sealed class ElleSaat : TimeProvider
{
    public DateTimeOffset Simdi { get; set; } = new(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Returns whatever Simdi holds, so time moves only when a test assigns to it.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => Simdi;
}
