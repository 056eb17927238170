namespace Erp.Logo;

/// <summary>Bir önkoşulun durumu.</summary>
public enum OnkosulDurumu
{
    /// <summary>Koşul doğrulandı.</summary>
    Tamam,

    /// <summary>Koşul eksik.</summary>
    Eksik,

    /// <summary>
    /// Koşul doğrulanamadı.
    /// </summary>
    Bilinmiyor,
}
