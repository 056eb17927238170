namespace Calsalor.Blazor;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

/// <summary>
/// CalsalorConfirm klavye davranisinin SAF iskeleti.
/// </summary>
public static class CalsalorConfirmKlavye
{
    /// <summary>
    /// Basilan tusun cevap olarak ne dondurecegi. Enter pozitif yanit verir
    /// ama tehlikeli kipte vermez. Escape false dondurur. null, tusa
    /// dokunulmadigini belirtir.
    /// </summary>
    public static bool? TusCevabi(string tus, bool danger)
    {
        // Keys are compared with exact, case-sensitive string matching, so a key value outside
        // "Enter" and "Escape" always yields null.
        switch (tus)
        {
            // In danger mode Enter falls through to default and returns null, so a dialog that
            // should not be confirmed by Enter alone gets no answer from that key.
            case "Enter" when !danger: return true;
            // Escape answers false whether or not danger mode is on.
            case "Escape": return false;
            default: return null;
        }
    }

    /// <summary>
    /// Tehlikeli kipte ilk odagin Vazgec'e verilecegi duruma karar ver.
    /// </summary>
    public static bool IlkOdakVazgec(bool danger) => danger;

    /// <summary>
    /// Gerekce zorunluysa bos ya da yalnizca bosluktan ibaret gerekce
    /// gecerli sayilmaz.
    /// </summary>
    public static bool GerekceGecerli(string gerekce, bool zorunlu) => !zorunlu || !string.IsNullOrWhiteSpace(gerekce);

    /// <summary>
    /// Donecek gerekce sonucu: kirpilmis metin; gerekce null ise bos metin.
    /// </summary>
    public static string GerekceSonucu(string gerekce) => gerekce?.Trim() ?? "";
}
