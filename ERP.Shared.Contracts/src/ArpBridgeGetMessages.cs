/*
 * Defines the request and response records for fetching one ErpArp by Code; the response pairs a
 * Found flag with a nullable Arp and ErrorMessage.
 */
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts;

public sealed record ArpBridgeGetRequest
{
    public required string RequestId { get; init; }
    public required string Code { get; init; }
}

public sealed record ArpBridgeGetResponse
{
    public required string RequestId { get; init; }
    public required bool Found { get; init; }
    public ErpArp? Arp { get; init; }
    public string? ErrorMessage { get; init; }
}
