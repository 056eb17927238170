namespace ERP.Shared.Contracts;

/// <summary>
/// Hub -> Agent round-trip probe on the persistent connection. The agent echoes
/// the same <see cref="PingId"/> back in an <see cref="AgentPong"/>.
/// </summary>
public sealed record AgentPing
{
    /// <summary>
    /// The hub matches the pong to its ping by this value, so each probe needs a distinct id.
    /// </summary>
    public required string PingId { get; init; }
    public required DateTimeOffset SentAtUtc { get; init; }
}

/// <summary>
/// Agent -> Hub reply to an <see cref="AgentPing"/>, correlated by <see cref="PingId"/>.
/// </summary>
public sealed record AgentPong
{
    public required string PingId { get; init; }
    /// <summary>
    /// Copied from the ping, so ReceivedAtUtc minus SentAtUtc spans clocks on two machines.
    /// </summary>
    public required DateTimeOffset SentAtUtc { get; init; }
    public required DateTimeOffset ReceivedAtUtc { get; init; }
}
