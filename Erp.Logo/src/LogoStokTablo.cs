namespace Erp.Logo;

/// <summary>Firma numarasından türetilen Logo stok tabloları.</summary>
public static class LogoStokTablo
{
    /// <summary>Stok kartı tablosu.</summary>
    public static string Stok(int firma) => "LG_" + LogoTablo.Firma3(firma) + "_ITEMS";

    /// <summary>Firmaya ait barkod tablosu.</summary>
    public static string Barkod(int firma) => "LG_" + LogoTablo.Firma3(firma) + "_UNITBARCODE";
}
