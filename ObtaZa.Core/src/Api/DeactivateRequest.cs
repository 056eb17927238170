namespace ObtaZa.Core.Api;

/// <summary>
/// Releases the binding of a device to a license.
/// </summary>
public sealed record DeactivateRequest(
    int LicenseId,
    int DeviceId,
    string Fingerprint,
    FingerprintParts? Parts = null);
