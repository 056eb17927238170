namespace ObtaZa.Core.Api;

/// <summary>
/// Client heartbeat ping. Carries the license and device ids, the session id, the user name,
/// the current nonce and the running application version.
/// </summary>
public sealed record HeartbeatRequest(
    int LicenseId,
    int DeviceId,
    Guid SessionId,
    string UserName,
    string Nonce,
    string? AppVersion = null);
