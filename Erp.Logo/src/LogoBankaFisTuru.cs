namespace Erp.Logo;

/// <summary>
/// <c>BANKFICHEMASTERS.FICHETYPE</c> değerleri.
/// </summary>
public static class LogoBankaFisTuru
{
    /// <summary>21 = cari hareket.</summary>
    public const int CariHareketTuru = 21;

    /// <summary>24 = veri fişi.</summary>
    public const int VeriTuru = 24;

    /// <summary>4 = gönderilen havale.</summary>
    public const int GonderilenHavale = 4;
}
