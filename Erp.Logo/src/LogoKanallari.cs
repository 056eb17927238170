/*
 * Names the Logo connection channels and maps free-form channel text onto one of them.
 */
namespace Erp.Logo;

/// <summary>Logo bağlantı kanalları.</summary>
public static class LogoKanallari
{
    public const string Kapali = "Kapali";
    public const string Bridge = "Bridge";
    public const string Lobjects = "LObjects";

    /// <summary>
    /// Matches ignoring case, so "bridge" becomes "Bridge"; null, empty or unknown text falls back
    /// to Kapali.
    /// </summary>
    public static string Normal(string k) => string.Equals(k, Lobjects, StringComparison.OrdinalIgnoreCase)
        ? Lobjects : string.Equals(k, Bridge, StringComparison.OrdinalIgnoreCase) ? Bridge : Kapali;
}
