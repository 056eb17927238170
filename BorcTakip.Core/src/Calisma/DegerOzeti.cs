using System.Globalization;

namespace BorcTakip.Core.Calisma;

/// <summary>
/// Panodaki değer özeti: bir dönemde uygulanan çalışmalar, kapanan satır ve tutar, satır başına
/// dakikadan tahmini kazanılan süre ve geri alınan çalışmalar.
/// </summary>
public sealed record DegerOzeti(int Calisma, int KapananSatir, decimal KapananTutar, int TahminiDakika, int GeriAlinan)
{
    /// <summary>[<paramref name="bas"/>, <paramref name="bit"/>) aralığında oluşturulan çalışmaların özeti.</summary>
    public static DegerOzeti Hesapla(IEnumerable<KapamaCalismasi> calismalar, DateTimeOffset bas, DateTimeOffset bit, int dakikaSatir)
    {
        var donem = calismalar.Where(c => c.Olusturma >= bas && c.Olusturma < bit).ToList();
        var uygulanan = donem.Where(c => c.Durum is CalismaDurumu.Uygulandi or CalismaDurumu.KismiUygulandi).ToList();
        var satir = uygulanan.Sum(c => c.KapatilanSatir);
        return new DegerOzeti(uygulanan.Count, satir, uygulanan.Sum(c => c.KapatilanToplam), satir * dakikaSatir,
            donem.Count(c => c.Durum is CalismaDurumu.GeriAlindi or CalismaDurumu.KismiGeriAlindi));
    }

    /// <summary>Kayıtlı "satır başına dakika" metni; boş ya da geçersizse 1.</summary>
    public static int DakikaCoz(string? metin) =>
        int.TryParse(metin, NumberStyles.Integer, CultureInfo.InvariantCulture, out var dk) && dk >= 0 ? dk : 1;

    /// <summary>İçinde bulunulan ayın ve yılın ilk anı (aynı saat diliminde).</summary>
    public static (DateTimeOffset Ay, DateTimeOffset Yil) DonemBaslari(DateTimeOffset simdi) =>
        (new DateTimeOffset(simdi.Year, simdi.Month, 1, 0, 0, 0, simdi.Offset),
         new DateTimeOffset(simdi.Year, 1, 1, 0, 0, 0, simdi.Offset));

    /// <summary>Dakikayı "3 sa 20 dk" biçiminde yazar; bir saatten azsa yalnız dakika.</summary>
    public static string SureMetni(int dk, string sa, string dkEki) =>
        dk < 60 ? $"{dk} {dkEki}" : $"{dk / 60} {sa} {dk % 60} {dkEki}";
}
