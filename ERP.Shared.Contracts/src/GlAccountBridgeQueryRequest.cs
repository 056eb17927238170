using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts;

/// <summary>
/// Bridge DTO for the GL account list path.
/// </summary>
public sealed record GlAccountBridgeQueryRequest
{
    public required string RequestId { get; init; }
    /// <summary>
    /// Required, so every list request states its filter explicitly.
    /// </summary>
    public required ErpGlAccountFilter Filter { get; init; }
}
