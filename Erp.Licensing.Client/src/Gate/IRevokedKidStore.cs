using ObtaZa.Core.Crypto;

namespace Erp.Licensing.Client.Gate;

/// <summary>İptal edilmiş anahtar (kid) durumunun kalıcı deposu.</summary>
public interface IRevokedKidStore
{
    /// <summary>Kayıtlı durumu okur; kullanılabilir kopya yoksa `null`.</summary>
    RevokedKidState? Read();

    /// <summary>Durumu kaydeder.</summary>
    void Write(RevokedKidState state);
}

/// <summary>Lisans kararının kaynağı.</summary>
public enum LicenseSource
{
    /// <summary>İzin yok.</summary>
    None,
    /// <summary>Sunucudan alınan izin.</summary>
    Server,
    /// <summary>Yerel önbellekten alınan izin.</summary>
    Cache,
    /// <summary>Çevrimdışı lisans paketinden alınan izin.</summary>
    Offline
}
