using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts;

/// <summary>
/// Bridge DTO for the GL account get-by-code path.
/// </summary>
public sealed record GlAccountBridgeGetRequest
{
    public required string RequestId { get; init; }
    public required string Code { get; init; }
}

/// <summary>
/// Bridge DTO for the GL account get-by-code path.
/// </summary>
public sealed record GlAccountBridgeGetResponse
{
    public required string RequestId { get; init; }
    public required bool Found { get; init; }
    /// <summary>
    /// Set only when Found is true; null otherwise.
    /// </summary>
    public ErpGlAccount? Account { get; init; }
    /// <summary>
    /// Separate from Found, so a lookup that ran and found nothing is not an error.
    /// </summary>
    public string? ErrorMessage { get; init; }
}
