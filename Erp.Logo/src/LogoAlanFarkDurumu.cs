namespace Erp.Logo;

/// <summary>
/// Kart karşılaştırmasında her alan için üretilen durum.
/// </summary>
public static class LogoAlanFarkDurumu
{
    /// <summary>Logo'daki değer farklı; gönderilen dolu değer yazılacak.</summary>
    public const string Degisti = "changed";

    /// <summary>Logo'daki değer gönderilen değerle aynı; yazma gerekmedi.</summary>
    public const string Ayni = "unchanged";

    /// <summary>Gönderilen değer reddedildi.</summary>
    public const string Reddedildi = "rejected";

    /// <summary>Logo'daki değerle gönderilen değer çatışıyor.</summary>
    public const string Catisma = "conflict";

    /// <summary>Logo'daki değer korundu.</summary>
    public const string Korundu = "kept";

    /// <summary>Alan boşaltılamadı.</summary>
    public const string Bosaltilamadi = "not_cleared";
}
