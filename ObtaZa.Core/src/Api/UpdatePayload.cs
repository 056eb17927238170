namespace ObtaZa.Core.Api;

/// <summary>
/// /v1/update-check yanıt gövdesi. Alan sırası ve adları sözleşmedir; yeni alanlar yalnız ardına eklenir.
/// </summary>
public sealed record UpdatePayload(
    int                   LicenseId,
    int                   DeviceId,
    string                Product,
    string                CurrentVersion,
    byte                  Channel,
    string                Mode,
    string                PinnedVersion,
    int                   RolloutBucket,
    bool                  Available,
    string                Reason,         // UpdateReason değeri
    string                Version,
    string                Severity,
    UpdatePackage         Package,
    string                ReleaseNotesUrl,
    DateTimeOffset?       NotBefore,
    int                   NextCheckSec,
    DateTimeOffset        ServerTime,
    string                Nonce);
