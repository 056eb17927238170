using System.Globalization;

namespace BorcTakip.Core.Calisma;

/// <summary>Çalışma ekranlarının ortak gösterim yardımcıları.</summary>
public static class CalismaGosterim
{
    /// <summary>
    /// Fixed to tr-TR so the output does not depend on the server culture.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Çalışma durumunun ekrandaki renk tonu.</summary>
    public static string DurumTonu(CalismaDurumu d) => d switch
    {
        CalismaDurumu.Uygulandi => "ok",
        CalismaDurumu.KismiUygulandi or CalismaDurumu.KismiGeriAlindi or CalismaDurumu.YaridaKaldi => "uyari",
        CalismaDurumu.Hata => "hata",
        CalismaDurumu.OnayBekliyor or CalismaDurumu.Uygulaniyor => "bilgi",
        CalismaDurumu.GeriAlindi => "gri",
        _ => "notr"
    };

    /// <summary>Tutarı Türkçe biçimde, iki haneli ve ₺ işaretiyle yazar.</summary>
    public static string Para(decimal d) => d.ToString("N2", Tr) + " ₺";

    /// <summary>Geri alma düğmesinin gösterileceği durumlar.</summary>
    public static bool GeriAlinabilir(CalismaDurumu d) =>
        d is CalismaDurumu.Uygulandi or CalismaDurumu.KismiUygulandi
        or CalismaDurumu.KismiGeriAlindi;

    /// <summary>Son ana kalan gün, saat ve dakika; süre geçmişse <c>Doldu</c>.</summary>
    public static KalanSureDegeri KalanSure(DateTimeOffset son, DateTimeOffset simdi)
    {
        // Zero or negative time counts as expired. Otherwise seconds are dropped: 1 day 2 h 30 min
        // 45 s gives 1, 2, 30.
        TimeSpan kalan = son - simdi;
        return kalan.Ticks <= 0
            ? new KalanSureDegeri(Doldu: true, Gun: 0, Saat: 0, Dakika: 0)
            : new KalanSureDegeri(false, kalan.Days, kalan.Hours, kalan.Minutes);
    }

    public readonly record struct KalanSureDegeri(bool Doldu, int Gun, int Saat, int Dakika);
}
