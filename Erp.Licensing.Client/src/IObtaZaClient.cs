using ObtaZa.Core.Api;

namespace Erp.Licensing.Client;

/// <summary>Lisans sunucusu istemcisinin yüzü (<see cref="ObtaZaClient"/>); kapı ve host'lar bunu alır.</summary>
public interface IObtaZaClient
{
    /// <summary>Bu makinenin parmak izi.</summary>
    FingerprintInfo DeviceFingerprint { get; }

    /// <summary>Lisans anahtarıyla cihazı etkinleştirir.</summary>
    Task<ActivationResult> ActivateAsync(CancellationToken ct = default);

    /// <summary>Cihazın lisansını doğrular.</summary>
    Task<SignedGrant> ValidateAsync(DeviceCredentials cred, CancellationToken ct = default);

    /// <summary>Oturum koltuğunu tazeler.</summary>
    Task<SignedGrant> HeartbeatAsync(DeviceCredentials cred, Guid sessionId, string? userName = null, CancellationToken ct = default);

    /// <summary>Oturum koltuğunu bırakır.</summary>
    Task ReleaseAsync(DeviceCredentials cred, Guid sessionId, CancellationToken ct = default);

    /// <summary>Sayaçtan birim düşer.</summary>
    Task<SignedGrant> ConsumeAsync(DeviceCredentials cred, string counter, long units, CancellationToken ct = default);

    /// <summary>Sayaçtan birim düşer; aynı işlem kimliğiyle tekrar güvenlidir.</summary>
    Task<SignedGrant> ConsumeAsync(DeviceCredentials cred, string counter, long units, Guid operationId, CancellationToken ct = default);

    /// <summary>Cihazı lisanstan ayırır.</summary>
    Task DeactivateAsync(DeviceCredentials cred, CancellationToken ct = default);

    /// <summary>İmzalı çevrimdışı lisans dosyasını indirir.</summary>
    Task<OfflineFile> OfflineAsync(DeviceCredentials cred, CancellationToken ct = default);

    /// <summary>İptal listesini imleçten itibaren getirir.</summary>
    Task<RevocationList> RevocationsAsync(DateTimeOffset? since = null, long sinceId = 0, CancellationToken ct = default);
}
