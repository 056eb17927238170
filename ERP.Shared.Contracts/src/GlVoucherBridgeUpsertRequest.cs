/*
 * Carries a request identifier and required voucher; ForceCreate is false unless set.
 */
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts;

public sealed record GlVoucherBridgeUpsertRequest
{
  public required string RequestId { get; init; }
  public required ErpGlVoucher Voucher { get; init; }
  public bool ForceCreate { get; init; }
}
