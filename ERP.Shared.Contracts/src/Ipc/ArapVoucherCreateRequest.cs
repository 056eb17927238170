/*
 * Carries one required ErpArapVoucher as the payload of a create request.
 */
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts.Ipc;

public sealed record ArapVoucherCreateRequest
{
    public required ErpArapVoucher Voucher { get; init; }
}
