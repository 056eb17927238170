namespace ERP.Shared.Contracts;

/// <summary>
/// Agent -> Hub handshake sent immediately after the persistent connection opens.
/// Identifies and describes the sending agent.
/// </summary>
public sealed record AgentHello
{
    /// <summary>
    /// AgentId, AgentVersion and MachineName are required; Os and Capabilities fall back to empty
    /// rather than null when omitted.
    /// </summary>
    public required string AgentId { get; init; }
    public required string AgentVersion { get; init; }
    public required string MachineName { get; init; }
    public string Os { get; init; } = string.Empty;
    public IReadOnlyList<string> Capabilities { get; init; } = [];
}
