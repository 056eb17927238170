namespace ERP.Shared.Contracts;

/// <summary>
/// Admin-facing description of a single enrolled agent. NOTE: the plaintext agent
/// token is intentionally NEVER part of this contract — it is only returned once,
/// on enrollment, via <see cref="AgentEnrollResponse"/>.
/// </summary>
public sealed record AgentInfo
{
    public required string AgentId { get; init; }
    public required string ConnectionId { get; init; }
    public required string MachineName { get; init; }
    public required string AgentVersion { get; init; }
    public string Os { get; init; } = string.Empty;
    public required DateTimeOffset ConnectedAtUtc { get; init; }
    /// <summary>
    /// Null until the first heartbeat arrives after ConnectedAtUtc.
    /// </summary>
    public DateTimeOffset? LastHeartbeatAtUtc { get; init; }
    /// <summary>
    /// Holds only the most recent beat, so no earlier load history is kept here.
    /// </summary>
    public AgentHeartbeat? LastHeartbeat { get; init; }
    /// <summary>
    /// Defaults to empty, so an agent that sent no capabilities never yields null.
    /// </summary>
    public IReadOnlyList<string> Capabilities { get; init; } = [];
}
