/*
 * Outcome of a voucher update, shaped like the create result: a required flag, plus an optional
 * voucher, message and validation errors.
 */
using ERP.Core.Models;
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts.Ipc;

public sealed record ArapVoucherUpdateResult
{
    public required bool Success { get; init; }
    public ErpArapVoucher? Voucher { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public IReadOnlyList<ErpValidationError> ValidationErrors { get; init; } = Array.Empty<ErpValidationError>();
}
