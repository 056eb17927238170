namespace Erp.Logo;

/// <summary>Logo'daki bir belgeyi geri almanın sonucu.</summary>
public enum LogoGeriAlmaSonucu
{
    /// <summary>Belge silindi.</summary>
    Silindi = 0,

    /// <summary>Belge iptal edildi.</summary>
    IptalEdildi = 1,

    /// <summary>Geri alma başarısız.</summary>
    Basarisiz = 2,

    /// <summary>Belge bulunamadı.</summary>
    Bulunamadi = 3,
}
