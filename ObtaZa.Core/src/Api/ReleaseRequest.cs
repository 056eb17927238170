namespace ObtaZa.Core.Api;

/// <summary>
/// Releases a session by its session id.
/// </summary>
public sealed record ReleaseRequest(Guid SessionId);
