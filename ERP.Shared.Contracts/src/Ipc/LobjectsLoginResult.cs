namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// Login result returned by the embedded-engine 32-bit child. Mirrors
/// <c>ERP.Core.Models.Common.LoginResult</c> minus the strategy-B fields
/// (<c>ClientEndpointDescriptor</c>, <c>ClientApiKey</c>) — strategy A has no remote
/// server, so those have no meaning here.
/// </summary>
public sealed record LobjectsLoginResult
{
    /// <summary>Whether the login succeeded.</summary>
    public required bool Success { get; init; }

    /// <summary>Backend version reported by the loaded ERP.DataAccess.Lobjects assembly. Null on failure.</summary>
    public string? BackendVersion { get; init; }

    /// <summary>Human-readable error when <see cref="Success"/> is false.</summary>
    public string? ErrorMessage { get; init; }
}
