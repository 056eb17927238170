using System.Globalization;

namespace Erp.Logo.Lobjects;

/// <summary>
/// Logo muhasebe tablolarının adları: LG_&lt;firma&gt;_EMUHACC / EMCENTER / PROJECT; fiş ve satır
/// tabloları döneme bağlıdır (LG_&lt;firma&gt;_&lt;dönem&gt;_EMFICHE / EMFLINE).
/// </summary>
public static class LogoMuhasebeTablo
{
    /// <summary>
    /// For example, with Firma3 giving "001", this becomes LG_001_EMUHACC.
    /// </summary>
    public static string Hesap(int firma) => "LG_" + LogoTablo.Firma3(firma) + "_EMUHACC";

    /// <summary>Masraf merkezi tablosu.</summary>
    public static string MasrafMerkezi(int firma) => "LG_" + LogoTablo.Firma3(firma) + "_EMCENTER";

    /// <summary>Proje tanımları.</summary>
    public static string Proje(int firma) => "LG_" + LogoTablo.Firma3(firma) + "_PROJECT";

    public static string Fis(int firma, int donem)
    {
        // The period is written with two digits, so only 1 to 99 fit; firma 1 with period 3 gives
        // LG_001_03_EMFICHE.
        if (donem <= 0 || donem >= 100)
        {
            throw new ArgumentOutOfRangeException(nameof(donem), donem, "Logo dönem numarası 1–99 olmalı.");
        }

        return "LG_" + LogoTablo.Firma3(firma) + "_" + donem.ToString("D2", CultureInfo.InvariantCulture) + "_EMFICHE";
    }

    /// <summary>
    /// The same check applies here; the EMFICHE suffix is swapped, giving LG_001_03_EMFLINE.
    /// </summary>
    public static string FisSatiri(int firma, int donem) =>
        Fis(firma, donem)[..^"EMFICHE".Length] + "EMFLINE";
}
