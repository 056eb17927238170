/*
 * Immutable request records for license activation and validation, each carrying a nonce and
 * optional fingerprint parts.
 */
using ObtaZa.Core.Crypto;

namespace ObtaZa.Core.Api;

/// <summary>
/// Normatif API istek şekilleri.
/// </summary>

public sealed record ActivateRequest(
    string LicenseKey,
    string Fingerprint,
    string DeviceName,
    string AppVersion,
    string Nonce,
    FingerprintParts? Parts = null);

/// <summary>
/// Validation identifies an existing license and device by numeric ids, and its app version is
/// optional.
/// </summary>
public sealed record ValidateRequest(
    int LicenseId,
    int DeviceId,
    string Fingerprint,
    string[] Modules,
    string Nonce,
    FingerprintParts? Parts = null,
    string? AppVersion = null);
