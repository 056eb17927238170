/*
 * Reply record with identifier and required success flag; WasUpdate, voucher and error message are
 * optional.
 */
using ERP.Core.Models;
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts;

public sealed record GlVoucherBridgeUpsertResponse
{
  public required string RequestId { get; init; }
  public required bool Success { get; init; }
  public bool WasUpdate { get; init; }
  public ErpGlVoucher? Voucher { get; init; }
  public string? ErrorMessage { get; init; }
  /// <summary>
  /// Defaults to an empty array, so readers need no null check when unset.
  /// </summary>
  public IReadOnlyList<ErpValidationError> ValidationErrors { get; init; } = Array.Empty<ErpValidationError>();
}
