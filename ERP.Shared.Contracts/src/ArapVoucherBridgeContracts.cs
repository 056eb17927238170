/*
 * Immutable request and response records for four voucher operations: get by number, query by
 * filter, create and update. Each request pairs with a response of matching name, and both carry a
 * required RequestId string. Responses report the outcome through a required Found or Success
 * flag, an optional ErrorMessage and, where present, the resulting ErpArapVoucher.
 */
namespace ERP.Shared.Contracts;

public sealed record ArapVoucherBridgeGetRequest
{
    public required string RequestId { get; init; }
    public required string Number { get; init; }
}

public sealed record ArapVoucherBridgeGetResponse
{
    public required string RequestId { get; init; }
    public required bool Found { get; init; }
    public Core.Models.Entities.ErpArapVoucher? Voucher { get; init; }
    public string? ErrorMessage { get; init; }
}

public sealed record ArapVoucherBridgeQueryRequest
{
    public required string RequestId { get; init; }
    public required Core.Models.Entities.ErpArapVoucherFilter Filter { get; init; }
}

public sealed record ArapVoucherBridgeQueryResponse
{
    public required string RequestId { get; init; }
    public required bool Success { get; init; }
    /// <summary>
    /// This is required even when Success is false, so a failed query must still supply a list,
    /// such as an empty one.
    /// </summary>
    public required IReadOnlyList<Core.Models.Entities.ErpArapVoucher> Vouchers { get; init; }
    /// <summary>
    /// This defaults to false when the sender leaves it unset.
    /// </summary>
    public bool TruncatedByHardCap { get; init; }
    public string? ErrorMessage { get; init; }
}

public sealed record ArapVoucherBridgeCreateRequest
{
    public required string RequestId { get; init; }
    public required Core.Models.Entities.ErpArapVoucher Voucher { get; init; }
}

public sealed record ArapVoucherBridgeCreateResponse
{
    public required string RequestId { get; init; }
    public required bool Success { get; init; }
    public Core.Models.Entities.ErpArapVoucher? Voucher { get; init; }
    public string? ErrorMessage { get; init; }
}

public sealed record ArapVoucherBridgeUpdateRequest
{
    public required string RequestId { get; init; }
    public required Core.Models.Entities.ErpArapVoucher Voucher { get; init; }
}

public sealed record ArapVoucherBridgeUpdateResponse
{
    public required string RequestId { get; init; }
    public required bool Success { get; init; }
    public Core.Models.Entities.ErpArapVoucher? Voucher { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// This defaults to an empty array instead of null, so readers can enumerate it without a null
    /// check; no other response here carries validation errors.
    /// </summary>
    public IReadOnlyList<Core.Models.ErpValidationError> ValidationErrors { get; init; } = Array.Empty<Core.Models.ErpValidationError>();
}
