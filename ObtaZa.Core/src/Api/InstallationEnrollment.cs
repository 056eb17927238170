/*
 * Defines two immutable records for installation enrollment: a request holding the installation's
 * identity, public key, fingerprint, timestamp, nonce and signature, with fingerprint parts that
 * default to null, and a payload describing the enrollment result.
 */
using System;

namespace ObtaZa.Core.Api;

// ============================================================
// Enroll
// ============================================================

public sealed record InstallationEnrollmentRequest(
    Guid InstallationId,
    string ProductCode,
    string PublicKey,
    string Fingerprint,
    string DeviceName,
    string AppVersion,
    string Timestamp,
    string Nonce,
    string Signature,
    // Opcjonalne składowe odcisku urządzenia.
    FingerprintParts Parts = null);

/// <summary>
/// The pairing code and URL come with an expiry time, and LicenseId and DeviceId are nullable, so
/// code reading them must handle a missing value.
/// </summary>
public sealed record InstallationEnrollmentPayload(
    Guid InstallationId,
    string Product,
    string State,
    string PairingCode,
    string PairingUrl,
    DateTimeOffset PairingExpiresAt,
    string ApiKey,
    int? LicenseId,
    int? DeviceId,
    string Nonce,
    DateTimeOffset IssuedAt);
