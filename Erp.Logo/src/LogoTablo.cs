using System.Data.Common;
using System.Text.Json;

namespace Erp.Logo;

/// <summary>
/// Logo tablo adlarını üç haneli firma numarasıyla üretir.
/// </summary>
public static class LogoTablo
{
    public static string Firma3(int firma)
    {
        // The number must fit three digits; 0 and 1000 or more are rejected.
        if (firma is <= 0 or >= 1000) throw new ArgumentOutOfRangeException(nameof(firma), firma, "Logo firma numarası 1–999 olmalı.");
        // Zero padding keeps the width fixed, e.g. firma 7 gives "007".
        return firma.ToString("D3", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// For firma 12 this gives LG_012_CLCARD.
    /// </summary>
    public static string Cari(int firma) => "LG_" + Firma3(firma) + "_CLCARD";
}
