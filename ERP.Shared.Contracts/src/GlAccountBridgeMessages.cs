/*
 * Records for the upsert and delete exchanges of general-ledger accounts. Each request pairs a
 * RequestId with its payload, and each response carries a RequestId, a Success flag and an
 * optional ErrorMessage.
 */
using ERP.Core.Models;
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts;

public sealed record GlAccountBridgeUpsertRequest
{
    public required string RequestId { get; init; }
    public required ErpGlAccount Account { get; init; }
}

public sealed record GlAccountBridgeUpsertResponse
{
    public required string RequestId { get; init; }
    public required bool Success { get; init; }
    /// <summary>
    /// Defaults to false when the initializer leaves it unset.
    /// </summary>
    public bool WasUpdate { get; init; }
    public ErpGlAccount? Account { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check when no errors
    /// were set.
    /// </summary>
    public IReadOnlyList<ErpValidationError> ValidationErrors { get; init; } = Array.Empty<ErpValidationError>();
}

public sealed record GlAccountBridgeDeleteRequest
{
    public required string RequestId { get; init; }
    public required string Code { get; init; }
}

public sealed record GlAccountBridgeDeleteResponse
{
    public required string RequestId { get; init; }
    public required bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}
