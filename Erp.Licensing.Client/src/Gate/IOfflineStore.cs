using ObtaZa.Core.Crypto;

namespace Erp.Licensing.Client.Gate;

/// <summary>Çevrimdışı lisans paketinin içe aktarılma sonucu.</summary>
public enum CevrimdisiIceAktarma
{
    /// <summary>Paket doğrulandı ve yüklendi.</summary>
    Tamam,
    /// <summary>Paket doğrulanamadı.</summary>
    Bozuk,
    /// <summary>Paket başka bir cihaz için.</summary>
    BaskaCihaz,
    /// <summary>Paketin süresi geçmiş.</summary>
    SuresiGecmis,
    /// <summary>Paket doğrulandı fakat diske yazılamadı.</summary>
    Yazilamadi,
    /// <summary>Paket iptal edilmiş.</summary>
    IptalEdilmis
}

/// <summary>Çevrimdışı lisansın yerel deposu.</summary>
public interface IOfflineStore
{
    /// <summary>Kayıtlı çevrimdışı lisans; yoksa `null`.</summary>
    OfflineLicense? Read();

    /// <summary>Çevrimdışı lisans dosyasını kaydeder.</summary>
    void Write(OfflineFile file);

    /// <summary>Paket baytlarını içe aktarır ve sonucu döndürür.</summary>
    CevrimdisiIceAktarma IceAktar(byte[] baytlar);
}
