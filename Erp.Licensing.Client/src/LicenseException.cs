using ObtaZa.Core.Api;

namespace Erp.Licensing.Client;

/// <summary>
/// Lisans istemcisinin tüm hatalarının tabanı. <see cref="GraceEligible"/> yalnız sunucuya
/// ulaşılamayan durumda doğrudur; diğer hatalar grace penceresi açmaz.
/// </summary>
public abstract class LicenseException : Exception
{
    protected LicenseException(string message, Exception? inner = null) : base(message, inner) { }

    /// <summary>Bu hata grace süresiyle çalışmaya devam etmeyi haklı kılar mı.</summary>
    public virtual bool GraceEligible => false;
}

/// <summary>Lisans ayarları eksik ya da geçersiz.</summary>
public sealed class LicenseConfigurationException(string message) : LicenseException(message);

/// <summary>Kurulum kimliği okunamadı, çözülemedi ya da yazılamadı.</summary>
public sealed class InstallationIdentityException(string message, Exception? inner = null) : LicenseException(message, inner);

/// <summary>Kurulum kaydedildi fakat henüz bir lisansa atanmadı (API anahtarı yok).</summary>
public sealed class InstallationPendingException(InstallationEnrollmentPayload enrollment)
    : LicenseException("Kurulum lisans ataması bekliyor.")
{
    /// <summary>Bekleyen kaydın sunucu yanıtı (eşleştirme kodu ve adresiyle).</summary>
    public InstallationEnrollmentPayload Enrollment { get; } = enrollment;
}
