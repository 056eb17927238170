namespace ObtaZa.Core.Api;

/// <summary>
/// Çevrimdışı istek çözümlemesinin hata sonucu.
/// </summary>
public enum CevrimdisiIstekHatasi
{
    /// <summary>
    /// Yok is 0, so a default value of this type means no error.
    /// </summary>
    Yok = 0,
    Bos = 1,
    CokBuyuk = 2,
    Bozuk = 3,
    SurumDesteklenmiyor = 4,
    EksikAlan = 5,
    OzetTutmuyor = 6,
}
