/*
 * Defines the request and response records for upserting one ErpArp; the response reports Success,
 * whether it was an update, and an optional resulting Arp.
 */
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts;

public sealed record ArpBridgeUpsertRequest
{
    public required string RequestId { get; init; }
    public required ErpArp Arp { get; init; }
}

public sealed record ArpBridgeUpsertResponse
{
    public required string RequestId { get; init; }
    public required bool Success { get; init; }
    public bool WasUpdate { get; init; }
    public ErpArp? Arp { get; init; }
    public string? ErrorMessage { get; init; }
}
