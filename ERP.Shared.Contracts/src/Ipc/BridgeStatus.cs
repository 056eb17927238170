/*
 * Immutable records that report on a pool of workers: a ping result with server time, worker
 * counts and a host version string, and a pool status that nests one info record per worker. A
 * separate request record carries a firm number.
 */
using System;
using System.Collections.Generic;
using ERP.Core.Models;

namespace ERP.Shared.Contracts.Ipc;

public sealed record BridgePingResult
{
    public required DateTimeOffset ServerTimeUtc   { get; init; }
    public required int            ActiveWorkers   { get; init; }
    public required int            LoggedInWorkers { get; init; }
    public required string         LogoHostVersion { get; init; }
}

public sealed record BridgePoolStatus
{
    public required int                          PoolSize      { get; init; }
    public required int                          ActiveWorkers { get; init; }
    /// <summary>
    /// Nothing here ties this list's length to PoolSize or ActiveWorkers, so callers should not
    /// assume the counts match.
    /// </summary>
    public required IReadOnlyList<BridgeWorkerInfo> Workers    { get; init; }
}

public sealed record BridgeWorkerInfo
{
    public required string         WorkerId    { get; init; }
    public required bool           IsAlive     { get; init; }
    public required bool           IsDraining  { get; init; }
    public required bool           IsLoggedIn  { get; init; }
    public required long           AgeSeconds  { get; init; }
    /// <summary>
    /// Nullable and not required, so a worker entry can arrive without metrics.
    /// </summary>
    public WorkerMetrics?          LastMetrics { get; init; }
}

/// <summary>
/// <c>logo.list_periods</c> command'ı için IPC request.
/// Default (firm sabit, sadece period iter).
/// </summary>
public sealed record BridgeListPeriodsRequest
{
    /// <summary>
    /// Being required, the request cannot be initialized without a firm number.
    /// </summary>
    public required int FirmNumber { get; init; }
}
