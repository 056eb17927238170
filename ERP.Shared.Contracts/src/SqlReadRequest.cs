#nullable disable

using System;
using System.Collections.Generic;

namespace ERP.Shared.Contracts;

/// <summary>
/// Raw-SQL window into the LOGO DB. Bounded by <see cref="CommandTimeoutSeconds"/>
/// + <see cref="MaxRows"/> so a runaway query can't lock the LOGO server or
/// saturate the channel.
/// </summary>
public sealed record SqlReadRequest
{
    public required string RequestId { get; init; }

    public required string Sql { get; init; }

    public IReadOnlyDictionary<string, object> Parameters { get; init; } =
        new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rows per streamed SqlRowBatch; the count of batches is rows divided by this, rounded up.
    /// </summary>
    public int BatchSize { get; init; } = SyncBatchSize.Default;

    /// <summary>SqlCommand timeout in seconds. Default 60s.</summary>
    public int CommandTimeoutSeconds { get; init; } = 60;

    /// <summary>Hard row cap; the agent stops streaming once exceeded.</summary>
    public int? MaxRows { get; init; }
}
