/*
 * Decides which channel a card or slip write goes through, based on the requested channel and the
 * configured one.
 */
namespace Erp.Logo;

public static class LogoKanalKarari
{
    public const string Excel = "Excel";

    public static string Kart(string istenen, string ayarKanali)
    {
        var bridge = string.Equals(istenen, "Bridge", StringComparison.OrdinalIgnoreCase);
        var lobjects = bridge || string.Equals(istenen, "LObjects", StringComparison.OrdinalIgnoreCase);
        // A request for LObjects or Bridge gets LObjects only when the setting is exactly
        // "LObjects" (case-sensitive). Otherwise a Bridge request gets Bridge, and anything else
        // gets Excel.
        if (lobjects && ayarKanali == "LObjects") return "LObjects";
        return !bridge ? Excel : "Bridge";
    }

    public static string Fis(string ayarKanali) => ayarKanali == "LObjects" ? "LObjects" : "Bridge";
}
