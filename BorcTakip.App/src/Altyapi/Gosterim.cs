using Microsoft.Extensions.Localization;
using BorcTakip.App.Resources;
using BorcTakip.Core.Calisma;

namespace BorcTakip.App.Altyapi;

/// <summary>Sayfalarda ortak tarih ve süre biçimi.</summary>
public static class Gosterim
{
    /// <summary>Kalan süreyi yerelleştirilmiş metinle verir; süre bittiyse "süresi doldu" metnini.</summary>
    public static string KalanSure(IStringLocalizer<AppStrings> L, DateTimeOffset? son)
    {
        // Null deadline yields an empty string rather than an expired message.
        if (son is not DateTimeOffset d) return "";
        // Remaining time is measured against the server's local clock.
        var kalan = CalismaGosterim.KalanSure(d, DateTimeOffset.Now);
        return kalan.Doldu
            ? L["Onay.SuresiDoldu"]
            : string.Format(L["Onay.KalanSure"], kalan.Gun, kalan.Saat, kalan.Dakika);
    }

    /// <summary>
    /// Converted to server local time; null gives an empty string.
    /// </summary>
    public static string Tarih(DateTimeOffset? t) => t is DateTimeOffset d ? d.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "";
}
