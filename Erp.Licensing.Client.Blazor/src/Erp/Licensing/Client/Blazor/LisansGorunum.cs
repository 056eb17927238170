using Erp.Licensing.Client.Gate;

namespace Erp.Licensing.Client.Blazor;

/// <summary>Lisans yüzeyleri için ortak görünüm kuralı: hangi durum hangi
/// sınıfla, hangi metinle gösterilir, geri sayım nasıl biçimlenir. Ekran
/// bileşenleri bunu ayrı ayrı uydurursa aynı durum farklı yerlerde farklı
/// görünürdü.</summary>
public static class LisansGorunum
{
    /// <summary>Lisans cipinin CSS sınıf öneki.</summary>
    public const string CipTemel = "calsalor-lisans-cip";

    /// <summary>Lisans sayfasındaki rozetin CSS sınıf öneki.</summary>
    public const string RozetTemel = "calsalor-lisans-rozet";

    /// <summary>Protokoldeki durumlar ekranda üç seviyeye indirilir.</summary>
    public static LisansSeviye Seviye(ObtaZa.Core.Api.LicenseState durum) => durum switch
    {
        ObtaZa.Core.Api.LicenseState.Valid => LisansSeviye.Iyi,
        ObtaZa.Core.Api.LicenseState.Grace or ObtaZa.Core.Api.LicenseState.Expired => LisansSeviye.Uyari,
        _ => LisansSeviye.Kilit,
    };

    public static LisansSeviye Seviye(LicenseStatus durum)
    {
        ArgumentNullException.ThrowIfNull(durum);
        return Seviye(durum.State);
    }

    /// <summary>Seviyeden türetilen stil eki.</summary>
    public static string SeviyeEki(LisansSeviye seviye) => seviye switch
    {
        LisansSeviye.Iyi => "iyi",
        LisansSeviye.Uyari => "uyari",
        _ => "kilit",
    };

    public static string CipSinifi(LisansSeviye seviye) => $"{CipTemel} {CipTemel}--{SeviyeEki(seviye)}";

    public static string RozetSinifi(LisansSeviye seviye) => $"{RozetTemel} {RozetTemel}--{SeviyeEki(seviye)}";

    public static string Ikon(LisansSeviye seviye) => seviye switch
    {
        LisansSeviye.Iyi => "bi-shield-check",
        LisansSeviye.Uyari => "bi-shield-exclamation",
        _ => "bi-shield-slash",
    };

    /// <summary>Cip ve lisans sayfasının ilk satırı için yerelleştirme anahtarı.</summary>
    public static string DurumAnahtari(ObtaZa.Core.Api.LicenseState durum) => $"Lisans_Durum_{durum}";

    public static string KaynakAnahtari(LicenseSource kaynak) => $"Lisans_Kaynak_{kaynak}";

    public static string AciklamaAnahtari(LisansSeviye seviye) => $"Lisans_Aciklama_{SeviyeEki(seviye)}";

    /// <summary>İyi iken cip, <paramref name="daimaGoster"/> istenmedikçe
    /// çizilmez.</summary>
    public static bool CipGorunur(LisansSeviye seviye, bool daimaGoster = false) =>
        daimaGoster || seviye != LisansSeviye.Iyi;

    /// <summary>
    /// Counts down with at most two units; zero or negative gives "0" minutes, e.g. 1 day 5 h 30
    /// min gives "1 day 5 h", and 90 min gives "1 h 30 min".
    /// </summary>
    public static string SureMetni(TimeSpan kalan, string gunEki, string saatEki, string dakikaEki)
    {
        if (kalan <= TimeSpan.Zero)
        {
            return $"0 {dakikaEki}";
        }

        if (kalan.TotalDays >= 1)
        {
            // TotalDays is truncated, so 2.9 days shows as 2 days plus the leftover hours
            // component.
            var gun = (int)kalan.TotalDays;
            var saat = kalan.Hours;
            return saat <= 0 ? $"{gun} {gunEki}" : $"{gun} {gunEki} {saat} {saatEki}";
        }

        if (kalan.TotalHours >= 1)
        {
            var saat = (int)kalan.TotalHours;
            var dakika = kalan.Minutes;
            return dakika <= 0 ? $"{saat} {saatEki}" : $"{saat} {saatEki} {dakika} {dakikaEki}";
        }

        // Under one minute but still positive shows as 1 minute, so a countdown that has not run
        // out never reads 0.
        return $"{Math.Max(1, (int)kalan.TotalMinutes)} {dakikaEki}";
    }
}
