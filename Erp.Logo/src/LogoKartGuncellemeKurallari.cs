/*
 * Marks which card fields count as keys and builds an undo request from a written update result.
 * It also maps card types to the worker contract's kind names.
 */
namespace Erp.Logo;

public static class LogoKartGuncellemeKurallari
{
    public static readonly IReadOnlySet<string> AnahtarAlanlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { "CODE", "LOGICALREF", "CARDTYPE", "UNITSETREF", "ACTIVE", "SITEID", "RECSTATUS", "ORGLOGICREF", "GUID" };

    /// <summary>
    /// The field name is trimmed and compared without case, and a null name yields false.
    /// </summary>
    public static bool AnahtarMi(string alan) => AnahtarAlanlar.Contains((alan ?? "").Trim());

    /// <summary>
    /// Returns null when nothing was written or no field reached "changed". The undo writes back
    /// each old value and expects the verified value, or the requested new value when none was
    /// verified.
    /// </summary>
    public static LogoKartGuncelleme? GeriAlmaIstegi(LogoKartTuru tur, LogoKartGuncellemeSonucu s)
    {
        if (!s.Yazildi) return null;
        var d = s.Farklar.Where(f => f.Durum == "changed").ToList();
        if (d.Count == 0) return null;
        return new LogoKartGuncelleme(tur, s.Kod!, s.LogicalRef,
            d.ToDictionary(f => f.Alan, f => f.Eski, StringComparer.OrdinalIgnoreCase),
            d.ToDictionary(f => f.Alan, f => f.Dogrulanan ?? f.Yeni, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Every type other than Cari maps to "material" (the worker contract's card kinds: "customer" | "material").
    /// </summary>
    public static string TurAdi(LogoKartTuru t) => t == LogoKartTuru.Cari ? "customer" : "material";
}
