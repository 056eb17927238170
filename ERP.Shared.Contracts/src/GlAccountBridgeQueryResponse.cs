using System.Collections.Generic;
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts;

/// <summary>
/// Bridge DTO for the GL account list path.
/// </summary>
public sealed record GlAccountBridgeQueryResponse
{
    public required string RequestId { get; init; }
    public required bool Success { get; init; }
    public required IReadOnlyList<ErpGlAccount> Accounts { get; init; }
    /// <summary>
    /// True when the list was cut at a fixed limit, so more accounts match than were returned.
    /// </summary>
    public bool TruncatedByHardCap { get; init; }
    public string? ErrorMessage { get; init; }
}
