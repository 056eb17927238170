namespace Erp.Logo;

/// <summary>Logo kart türü.</summary>
public enum LogoKartTuru
{
    /// <summary>Cari hesap kartı.</summary>
    Cari,

    /// <summary>Stok / hizmet kartı (<c>_ITEMS</c>).</summary>
    Stok,
}
