namespace ERP.Shared.Contracts;

/// <summary>
/// Bridge DTO for the ARP delete path.
/// Identified by Code.
/// </summary>
public sealed record ArpBridgeDeleteRequest
{
    /// <summary>
    /// Echoed back in the response so the caller can pair it with this request.
    /// </summary>
    public required string RequestId { get; init; }
    public required string Code { get; init; }
}

/// <summary>
/// Bridge DTO for the ARP delete path.
/// </summary>
public sealed record ArpBridgeDeleteResponse
{
    public required string RequestId { get; init; }
    /// <summary>
    /// False means the account was not deleted; see the error message.
    /// </summary>
    public required bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}
