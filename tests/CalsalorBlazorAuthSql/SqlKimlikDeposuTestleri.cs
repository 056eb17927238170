/*
 * Checks the SQL user store and the SQL audit writer against a fresh database. A user saved with
 * padded and mixed-case values is read back through a second store that uses a different
 * connection string, which shows that schema setup can run twice and that values are normalised on
 * save. The test then covers lookup by e-mail, ordered listing and case-insensitive delete.
 * Finally it checks that audit detail is cut to 1000 characters, using a direct SQL read.
 */
using Calsalor.Blazor.Auth;
using Calsalor.Blazor.Auth.Sql;
using Microsoft.Data.SqlClient;
using BorcTakip.Tests.Ortak;
using Xunit;

namespace BorcTakip.Tests.CalsalorBlazorAuthSql;

/// <summary>010'un SQL kullanıcı ve denetim deposu, SQL stand-in üzerinde.</summary>
public class SqlKimlikDeposuTestleri(SqlSunucuFixture sql) : IClassFixture<SqlSunucuFixture>
{
    [Fact]
    public async Task Sema_iki_kez_kurulur_kayit_ve_denetim_geri_okunur()
    {
        // The connection string comes from the fixture and is captured by the store's lambda, so
        // every store built here hits the same database.
        string cs = sql.YeniVeritabani("Depo");
        // The lock time carries a +03:00 offset; DateTimeOffset equality compares instants, so the
        // read-back value matches even if it returns with a different offset.
        var kilit = new DateTimeOffset(2026, 3, 2, 9, 15, 0, TimeSpan.FromHours(3));
        // The input deliberately has a padded user name, a mixed-case e-mail and roles with blanks
        // and spaces; the asserts below expect "veli", and roles of just "Admin" and "Kullanici".
        await new CalsalorSqlKullaniciDeposu(() => cs, "SEMA").KaydetAsync(new CalsalorKullanici
        {
            KullaniciAdi = " veli ", AdSoyad = "Veli Can", Eposta = "Veli@Ornek.test", Roller = [" Admin", "", "Kullanici "],
            Kaynaklar = ["F1", "F2"], AktifMi = false, ParolaDegismeli = false, HataliGirisSayisi = 2, KilitBitisUtc = kilit,
        });

        // Aynı veritabanı, başka bağlantı dizesi: şema kurulumu bir kez daha çalışır, var olan tabloya dokunmaz.
        string cs2 = new SqlConnectionStringBuilder(cs) { ApplicationName = "ikinci" }.ConnectionString;
        // The same "SEMA" prefix makes this store use the tables created by the first one.
        var depo = new CalsalorSqlKullaniciDeposu(() => cs2, "SEMA");
        await depo.KaydetAsync(new CalsalorKullanici { KullaniciAdi = "ayse" });
        // The e-mail lookup matches despite different letter case from the stored value.
        var veli = (await depo.EpostaIleBulAsync("veli@ornek.TEST"))!;
        Assert.Equal(("veli", "Veli Can", false, false, 2, kilit), (veli.KullaniciAdi, veli.AdSoyad, veli.AktifMi, veli.ParolaDegismeli, veli.HataliGirisSayisi, veli.KilitBitisUtc));
        Assert.Equal(["Admin", "Kullanici"], veli.Roller);
        Assert.Equal(["F1", "F2"], veli.Kaynaklar);
        Assert.Empty(veli.Gruplar);
        Assert.Null(veli.SonGirisUtc);
        Assert.Null(await depo.EpostaIleBulAsync(""));
        // The list comes back ordered by user name, so "ayse" precedes "veli" even though it was
        // saved later.
        Assert.Equal(["ayse", "veli"], (await depo.ListeleAsync()).Select(k => k.KullaniciAdi));

        // Deleting by the upper-case name removes the record stored as lower-case "veli".
        await depo.SilAsync("VELI");
        Assert.Null(await depo.BulAsync("veli"));

        // The event carries a 1500-character detail; the raw query below shows only 1000
        // characters stored and a null Yapan column.
        await new CalsalorSqlKimlikDenetimi(() => cs, "SEMA").YazAsync(new CalsalorKimlikOlayi(kilit, "LOGIN", "veli", false, new string('x', 1500), "10.0.0.1"));
        await using var cn = new SqlConnection(cs);
        await cn.OpenAsync();
        // The audit table name is the prefix followed by _KIMLIK_DENETIM, so it must match the
        // prefix passed to the writer.
        await using var cmd = new SqlCommand("SELECT Tur, LEN(Ayrinti), Yapan FROM dbo.[SEMA_KIMLIK_DENETIM]", cn);
        await using var r = await cmd.ExecuteReaderAsync();
        Assert.True(await r.ReadAsync());
        Assert.Equal(("LOGIN", 1000, true), (r.GetString(0), r.GetInt32(1), r.IsDBNull(2)));
    }
}
