namespace Erp.Licensing.Client.Blazor;

/// <summary>Lisans durumlarının ekranda indirildiği üç seviye.</summary>
public enum LisansSeviye
{
    /// <summary>Geçerli lisans.</summary>
    Iyi,
    /// <summary>Çalışıyor ama dikkat ister (grace, süresi dolmuş).</summary>
    Uyari,
    /// <summary>Kilitli ya da lisans yok.</summary>
    Kilit,
}
