/*
 * Normalises the installation mode and maps it to a channel or module suffix.
 */
namespace Erp.Logo;

public static class LogoKurulumModlari
{
    public const string Dogrudan = "Dogrudan";
    public const string Bridge = "Bridge";

    /// <summary>
    /// Input is trimmed and matched without case, so " bridge " gives Bridge, and any unrecognised
    /// value gives null.
    /// </summary>
    public static string? Normal(string? mod)
        => string.Equals(mod?.Trim(), Dogrudan, StringComparison.OrdinalIgnoreCase) ? Dogrudan
         : string.Equals(mod?.Trim(), Bridge, StringComparison.OrdinalIgnoreCase) ? Bridge : null;

    /// <summary>
    /// Every mode other than Bridge, including null or unknown input, maps to the LObjects channel.
    /// </summary>
    public static string Kanal(string? mod) => Normal(mod) == Bridge ? Bridge : "LObjects";

    public static string? KanaldanMod(string? kanal) => LogoKanallari.Normal(kanal) switch
    {
        "LObjects" => Dogrudan,
        Bridge => Bridge,
        _ => null
    };

    /// <summary>
    /// Bridge gives "LOGO-B", and everything else gives "LOGO-D".
    /// </summary>
    public static string ModulEki(string? mod) => Normal(mod) == Bridge ? "LOGO-B" : "LOGO-D";
}
