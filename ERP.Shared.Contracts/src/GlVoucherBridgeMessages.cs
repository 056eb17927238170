/*
 * Records for fetching one general-ledger voucher by Number and for querying vouchers through a
 * filter. Every request and response carries a RequestId.
 */
using ERP.Core.Models;
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts;

public sealed record GlVoucherBridgeGetRequest
{
    public required string RequestId { get; init; }
    public required string Number { get; init; }
}

public sealed record GlVoucherBridgeGetResponse
{
    public required string RequestId { get; init; }
    /// <summary>
    /// Required, unlike Voucher, which stays null unless the initializer sets it.
    /// </summary>
    public required bool Found { get; init; }
    public ErpGlVoucher? Voucher { get; init; }
    public string? ErrorMessage { get; init; }
}

public sealed record GlVoucherBridgeQueryRequest
{
    public required string RequestId { get; init; }
    public required ErpGlVoucherFilter Filter { get; init; }
}

public sealed record GlVoucherBridgeQueryResponse
{
    public required string RequestId { get; init; }
    public required bool Success { get; init; }
    public required IReadOnlyList<ErpGlVoucher> Vouchers { get; init; }
    /// <summary>
    /// Defaults to false unless set; Vouchers itself must be supplied by every initializer.
    /// </summary>
    public bool TruncatedByHardCap { get; init; }
    public string? ErrorMessage { get; init; }
}
