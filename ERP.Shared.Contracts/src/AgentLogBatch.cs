using System;
using System.Collections.Generic;

namespace ERP.Shared.Contracts;

/// <summary>
/// Agent → Master push. One batch carries 0..N events.
/// </summary>
public sealed record AgentLogBatch
{
    /// <summary>Identifies the agent that sent this batch.</summary>
    public required string AgentId { get; init; }

    /// <summary>Wall-clock UTC at agent send time.</summary>
    public required DateTimeOffset BatchCreatedAtUtc { get; init; }

    /// <summary>The log events carried by this batch.</summary>
    public required IReadOnlyList<AgentLogEvent> Events { get; init; }
}
