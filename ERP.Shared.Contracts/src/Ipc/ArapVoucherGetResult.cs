/*
 * Fetch reply where only Found is required; Voucher and ErrorMessage stay null unless set.
 */
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts.Ipc;

public sealed record ArapVoucherGetResult
{
    public required bool       Found        { get; init; }
    public ErpArapVoucher?     Voucher      { get; init; }
    public string?             ErrorMessage { get; init; }
}
