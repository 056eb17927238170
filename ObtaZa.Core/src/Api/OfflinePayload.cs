namespace ObtaZa.Core.Api;

/// <summary>
/// Lisans dosyasının içindeki paket.
/// </summary>
public sealed record OfflinePayload(
    int LicenseId,
    int DeviceId,
    string Fingerprint,
    string Customer,
    string Product,
    string Plan,
    IReadOnlyList<GrantModule> Modules,
    DateTimeOffset StartsAt,
    DateTimeOffset? EndsAt,
    int MaxSeats,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset ServerTime,
    string Nonce,
    FingerprintParts? FpParts = null,
    GrantSite? Site = null);
