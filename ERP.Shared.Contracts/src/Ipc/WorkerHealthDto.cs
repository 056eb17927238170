/*
 * Two immutable worker health records: a ping result pairing send and receive timestamps, and a
 * metrics snapshot holding an identifier, uptime, working-set bytes, completed and failed job
 * counts, and state.
 */
using System;

namespace ERP.Shared.Contracts.Ipc;

public sealed record WorkerPingResult
{
    public required DateTimeOffset SentAtUtc { get; init; }
    public required DateTimeOffset ReceivedAtUtc { get; init; }
}

public sealed record WorkerMetrics
{
    public required string WorkerId { get; init; }
    public required long UptimeSeconds { get; init; }
    public required long WorkingSetBytes { get; init; }
    public required long JobsCompleted { get; init; }
    public required long JobsFailed { get; init; }
    public required WorkerState State { get; init; }
}
