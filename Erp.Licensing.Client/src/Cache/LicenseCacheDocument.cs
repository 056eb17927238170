using System.Text.Json.Serialization;
using ObtaZa.Core.Crypto;

namespace Erp.Licensing.Client.Cache;

/// <summary>Diskteki önbellek dosyasının şeması (imzalı zarf + bu kurulumun cihaz bilgileri). <see cref="Canonical"/> kurallarıyla serileştirilir.</summary>
internal sealed record LicenseCacheDocument(
    [property: JsonPropertyName("envelope")] SignedEnvelope Envelope,
    [property: JsonPropertyName("licenseId")] int LicenseId,
    [property: JsonPropertyName("deviceId")] int DeviceId,
    [property: JsonPropertyName("deviceSecret")] string DeviceSecret,
    [property: JsonPropertyName("lastServerTime")] DateTimeOffset LastServerTime,
    [property: JsonPropertyName("savedAt")] DateTimeOffset SavedAt);
