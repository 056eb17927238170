using Erp.Platform;

namespace Erp.Licensing.Client;

/// <summary>
/// Licensing's shared state facts. The path policy itself lives in Erp.Platform.MakineDurumYolu;
/// the per-product segment is resolved by <see cref="UrunSegmenti"/>.
/// </summary>
public static class LisansDurumu
{
    /// <summary>Old folder name that holds existing license state for migration.</summary>
    public const string EskiKlasorAdi = "App_Data";

    /// <summary>License base segment (a <c>MakineDurumYolu</c> module).</summary>
    public const string Alan = "Lisans";

    /// <summary>
    /// Folder previously shared across all products. Retained so it can be migrated from the old
    /// shared layout with <see cref="EskiyiTasi"/>.
    /// </summary>
    public const string OrtakSegment = "Ortak";

    /// <summary>License data folder for the given product.</summary>
    public static string Klasor(string productCode) => MakineDurumYolu.Klasor(Alan, productCode);

    /// <summary>Ensures that folder exists; returns its path.</summary>
    public static string KlasorHazirla(string productCode) => MakineDurumYolu.Hazirla(Alan, productCode);

    /// <summary>
    /// Per-product path segment, resolved by the platform. The folder is not created here.
    /// </summary>
    public static string UrunSegmenti(string productCode)
    {
        // Only delegates to the platform, so this segment and the folder from Klasor come from the
        // same policy.
        return MakineDurumYolu.Segment(productCode);
    }

    /// <summary>EskiyiTasi passthrough (<see cref="MakineDurumYolu.EskiyiTasi"/>).</summary>
    public static bool EskiyiTasi(string eskiYol, string yeniYol)
    {
        // The bool comes straight from the platform; callers decide from it whether migration from
        // the old shared layout took place.
        return MakineDurumYolu.EskiyiTasi(eskiYol, yeniYol);
    }
}
