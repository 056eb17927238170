using System.Globalization;

namespace Calsalor.Blazor;

/// <summary>
/// Yıkıcı işlem onay kapıları: CalsalorConfirm null ise (bileşen henüz render edilmemiş/bağlanamamışsa)
/// önce uyarı gösterilip ardından <c>false</c> dönülür — kullanıcı ne olduğunu bilir.
/// </summary>
public static class CalsalorOnayKapisi
{
    /// <summary>
    /// <paramref name="onay"/> ve asıl çağrıyı sarıp nullable kapıyı tek yapıda çözer. <paramref name="onay"/> null ise
    /// <paramref name="toast"/> üzerinden bir uyarı gösterilir ve <c>false</c> döner; aksi halde
    /// <paramref name="sor"/> çağrılır. <paramref name="toast"/> da null olabilir (bu durumda yalnız <c>false</c> döner).
    /// </summary>
    /// <param name="hazirDegilMesaji">Boş geçilirse dile göre (<see cref="HazirDegilMesaji"/>) seçilir.</param>
    public static async Task<bool> SorAsync(CalsalorConfirm? onay, CalsalorToast? toast, string? hazirDegilMesaji, Func<CalsalorConfirm, Task<bool>> sor)
    {
        // The delegate is checked first, so a null sor throws even when the dialog is missing and
        // no warning is shown.
        ArgumentNullException.ThrowIfNull(sor);
        if (onay is null)
        {
            // Whitespace-only custom text counts as absent and falls back to the culture-based
            // message; with no toast the refusal is silent.
            toast?.ShowError(string.IsNullOrWhiteSpace(hazirDegilMesaji) ? HazirDegilMesaji() : hazirDegilMesaji!);
            // Returning false makes the caller treat a missing dialog the same as the user
            // pressing cancel, so the destructive action does not run.
            return false;
        }
        return await sor(onay);
    }

    /// <summary>
    /// <see cref="SorAsync"/> üzerinden CalsalorConfirm.AskAsync çağrısının kısa hali. Uyarı metni kullanıcı arayüzü
    /// diline göre (<c>CurrentUICulture</c>) seçilir; farklıysa açıkça <paramref name="hazirDegilMesaji"/> verilir.
    /// </summary>
    public static Task<bool> AskAsync(CalsalorConfirm? onay, CalsalorToast? toast, string message, string? title = null,
        string? okText = null, string? cancelText = null, bool danger = false, string? hazirDegilMesaji = null)
        => SorAsync(onay, toast, hazirDegilMesaji, o => o.AskAsync(message, title, okText, cancelText, danger));

    /// <summary>
    /// Used for every UI language except English, not just Turkish.
    /// </summary>
    private const string Varsayilan = "Onay penceresi hazır değil; işlem yapılmadı. Sayfayı yenileyip tekrar deneyin.";
    private const string Ingilizce = "The confirmation dialog is not ready; nothing was done. Refresh the page and try again.";

    /// <summary>
    /// Belirtilen (veya geçerli kullanıcı arayüzü) kültürüne uygun "onay hazır değil" uyarı metni — İngilizce için
    /// İngilizce, diğer tüm dillerde Türkçe.
    /// </summary>
    public static string HazirDegilMesaji(CultureInfo? kultur = null) =>
        (kultur ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName == "en" ? Ingilizce : Varsayilan;
}
