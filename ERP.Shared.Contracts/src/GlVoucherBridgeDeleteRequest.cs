/*
 * Immutable message pairing a request identifier with a voucher number string.
 */
namespace ERP.Shared.Contracts;

public sealed record GlVoucherBridgeDeleteRequest
{
  public required string RequestId { get; init; }
  public required string Number { get; init; }
}
