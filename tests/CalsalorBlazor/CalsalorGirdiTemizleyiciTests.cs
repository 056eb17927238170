/*
 * Exercises the input cleaner one field kind at a time: each test passes raw text and a field kind
 * through the static cleaning call and checks what comes back. It checks the cleaned text, the
 * single error code, the validity flag and the counts the cleaner records for each operation. The
 * label set turns those error codes and operation lists into Turkish messages and a summary line,
 * so the last two tests feed cleaner output into the labels.
 */
using Calsalor.Blazor;
using Xunit;

namespace BorcTakip.Tests.CalsalorBlazor;

public class CalsalorGirdiTemizleyiciTests
{
    /// <summary>
    /// Short wrapper so each case reads as input plus field kind; every test here goes through this
    /// one entry point.
    /// </summary>
    private static CalsalorTemizlikSonucu T(string metin, CalsalorAlanTuru tur) => CalsalorGirdiTemizleyici.Temizle(metin, tur);

    /// <summary>
    /// Ten digits go to the tax-number check and eleven to the personal-number check, and each
    /// valid/invalid pair differs only in its last digit. Nine digits are reported as a lost
    /// leading zero, and a spreadsheet exponent form gets its own error instead of a digit check.
    /// </summary>
    [Theory]
    [InlineData("1234567890", CalsalorGirdiHatasi.Yok)]
    [InlineData("1234567891", CalsalorGirdiHatasi.VknSaglama)]
    [InlineData("10000000146", CalsalorGirdiHatasi.Yok)]
    [InlineData("10000000147", CalsalorGirdiHatasi.TcknSaglama)]
    [InlineData("123456789", CalsalorGirdiHatasi.KimlikBastakiSifir)]
    [InlineData("1,23457E+11", CalsalorGirdiHatasi.BilimselGosterim)]
    [InlineData("12345A7890", CalsalorGirdiHatasi.KimlikKarakter)]
    public void Kimlik_vkn_tckn_sagla(string girdi, CalsalorGirdiHatasi beklenen)
        => Assert.Equal(beklenen, T(girdi, CalsalorAlanTuru.Kimlik).Hata);

    [Fact]
    public void Kimlik_bosluk_ve_excel_isareti_silinir()
    {
        // Leading apostrophe, inner spaces and a trailing non-breaking space are all removed, but
        // only the two inner gaps count as inner spaces, so the trailing one is handled as edge
        // whitespace.
        var s = T("'1234 5678 90\u00a0", CalsalorAlanTuru.Kimlik);
        Assert.Equal("1234567890", s.Metin);
        Assert.True(s.Gecerli);
        Assert.Equal(1, s.Adet(CalsalorTemizlikIslemi.ExcelMetinIsareti));
        Assert.Equal(2, s.Adet(CalsalorTemizlikIslemi.AraBosluk));
    }

    [Fact]
    public void Iban_buyuk_harfe_cevrilir_ve_saglanir()
    {
        var s = T("tr33 0006 1005 1978 6457 8413 26", CalsalorAlanTuru.Iban);
        Assert.Equal("TR330006100519786457841326", s.Metin);
        Assert.True(s.Gecerli);
        // The same digits with only the last one changed must fail the IBAN checksum.
        Assert.Equal(CalsalorGirdiHatasi.IbanGecersiz, T("TR330006100519786457841327", CalsalorAlanTuru.Iban).Hata);
    }

    [Fact]
    public void Eposta_alan_adi_kucultulur_gecersiz_isaretlenir()
    {
        // The mailto prefix is stripped and only the part after the at sign is lowercased; the
        // local part keeps its case.
        Assert.Equal("Ali@ornek.com", T("mailto:Ali@ORNEK.com", CalsalorAlanTuru.Eposta).Metin);
        Assert.Equal(CalsalorGirdiHatasi.EpostaGecersiz, T("ali@", CalsalorAlanTuru.Eposta).Hata);
    }

    /// <summary>
    /// With both marks present, the later one is taken as the decimal mark here, and the output
    /// always uses a comma. A lone dot followed by exactly three digits reads as thousands, while
    /// "1234.567" already has an ungrouped four-digit integer part, so its dot is decimal.
    /// Parentheses and a trailing minus both mean negative.
    /// </summary>
    [Theory]
    [InlineData("1.234,56", "1234,56")]
    [InlineData("1,234.56", "1234,56")]
    [InlineData("1.234", "1234")]
    [InlineData("1234.567", "1234,567")]
    [InlineData("(12,5)", "-12,5")]
    [InlineData("12-", "-12")]
    public void Sayi_ayiricilari_duzeltilir(string girdi, string beklenen)
        => Assert.Equal(beklenen, T(girdi, CalsalorAlanTuru.Sayi).Metin);

    [Fact]
    public void Sayi_kutusu_noktayi_binlik_ya_da_ondalik_okur()
    {
        // The numeric box parser applies the same dot rule as the cleaner: three digits after a
        // short integer part mean thousands.
        Assert.Equal(1234m, CalsalorSayiBicimi.Ayristir("1.234"));
        Assert.Equal(1234.567m, CalsalorSayiBicimi.Ayristir("1234.567"));
    }

    /// <summary>
    /// A bare integer is read as a spreadsheet serial day number. ISO order and the slashed
    /// day-first order both become two-digit day, two-digit month and four-digit year.
    /// </summary>
    [Theory]
    [InlineData("45000", "15.03.2023")]
    [InlineData("2024-01-05", "05.01.2024")]
    [InlineData("5/1/2024", "05.01.2024")]
    public void Tarih_gg_aa_yyyy_bicimine_cevrilir(string girdi, string beklenen)
        => Assert.Equal(beklenen, T(girdi, CalsalorAlanTuru.Tarih).Metin);

    [Fact]
    public void Her_hatanin_kendi_iletisi_bulunur()
    {
        var e = CalsalorGirdiEtiketleri.Varsayilan;
        // One failing input per field kind; each must give a real error and a message that differs
        // from the enum name, so any code without its own label fails here.
        foreach (var (girdi, tur) in new[] { ("1234567891", CalsalorAlanTuru.Kimlik), ("TR00", CalsalorAlanTuru.Iban),
                     ("x@", CalsalorAlanTuru.Eposta), ("abc", CalsalorAlanTuru.Sayi), ("32.13.2024", CalsalorAlanTuru.Tarih) })
        {
            var h = T(girdi, tur).Hata;
            Assert.NotEqual(CalsalorGirdiHatasi.Yok, h);
            Assert.NotEqual(h.ToString(), e.HataMetni(h));
        }
        Assert.Equal("Sayı anlaşılamadı.", e.HataMetni(T("abc", CalsalorAlanTuru.Sayi).Hata));
    }

    [Fact]
    public void Tek_satirda_gizli_karakterler_sayilir_ve_ozet_yazilir()
    {
        // The input holds a BOM, two tabs, a zero-width space and a CRLF. The CRLF counts as one
        // line end, the tab run collapses to one space and the edges are trimmed.
        var s = T("\ufeff  Ali\t\tVeli\u200b\r\n", CalsalorAlanTuru.TekSatir);
        Assert.Equal("Ali Veli", s.Metin);
        var ozet = CalsalorGirdiEtiketleri.Varsayilan.OzetMetni(s.Islemler);
        Assert.Contains("2 sekme", ozet);
        Assert.Contains("1 BOM işareti", ozet);
        Assert.Equal(1, s.Adet(CalsalorTemizlikIslemi.SatirSonu));
    }
}
