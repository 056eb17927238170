/*
 * Update request that carries the whole voucher entity, which must be supplied.
 */
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts.Ipc;

public sealed record ArapVoucherUpdateRequest
{
    public required ErpArapVoucher Voucher { get; init; }
}
