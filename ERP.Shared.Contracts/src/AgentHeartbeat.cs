namespace ERP.Shared.Contracts;

/// <summary>
/// Agent -> Hub liveness beat, sent periodically over the persistent connection.
/// </summary>
public sealed record AgentHeartbeat
{
    public required string AgentId { get; init; }
    /// <summary>
    /// Stamped by the agent's clock, so comparing it with hub time includes any skew between
    /// machines.
    /// </summary>
    public required DateTimeOffset SentAtUtc { get; init; }
    public required long UptimeSeconds { get; init; }
    public required long WorkingSetBytes { get; init; }
    public int ActiveWorkers { get; init; }
    public int QueueDepth { get; init; }
}
