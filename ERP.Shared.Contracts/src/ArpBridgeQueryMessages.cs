/*
 * Defines the request and response records for querying ErpArp entries with an ErpArpFilter; the
 * response always carries a list.
 */
using System.Collections.Generic;
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts;

public sealed record ArpBridgeQueryRequest
{
    public required string RequestId { get; init; }
    public required ErpArpFilter Filter { get; init; }
}

public sealed record ArpBridgeQueryResponse
{
    public required string RequestId { get; init; }
    public required bool Success { get; init; }
    public required IReadOnlyList<ErpArp> Arps { get; init; }
    /// <summary>
    /// This flag is not required, so it stays false unless the sender sets it.
    /// </summary>
    public bool TruncatedByHardCap { get; init; }
    public string? ErrorMessage { get; init; }
}
