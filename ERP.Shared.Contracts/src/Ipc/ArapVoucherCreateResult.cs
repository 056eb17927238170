/*
 * Outcome of creating a voucher: a required success flag, plus the voucher, an error message and
 * validation errors, each of which may be absent.
 */
using ERP.Core.Models;
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts.Ipc;

public sealed record ArapVoucherCreateResult
{
    public required bool Success { get; init; }
    public ErpArapVoucher? Voucher { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<ErpValidationError> ValidationErrors { get; init; } = Array.Empty<ErpValidationError>();
}
