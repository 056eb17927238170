/*
 * Defines the request and response records for deleting an item by Number; both sides require a
 * RequestId, and the response reports Success with an optional ErrorMessage.
 */
namespace ERP.Shared.Contracts;

public sealed record ArapVoucherBridgeDeleteRequest
{
    public required string RequestId { get; init; }
    
    public required string Number { get; init; }
}

public sealed record ArapVoucherBridgeDeleteResponse
{
    public required string RequestId { get; init; }
    public required bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}
