/*
 * Query reply whose voucher list, Total count and TruncatedByHardCap flag must all be set at
 * construction.
 */
using System.Collections.Generic;
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts.Ipc;

public sealed record ArapVoucherQueryResult
{
    public required IReadOnlyList<ErpArapVoucher> Vouchers { get; init; }
    public required int Total { get; init; }
    public required bool TruncatedByHardCap { get; init; }
}
