/*
 * Reply record: request identifier, required success flag, optional error message.
 */
namespace ERP.Shared.Contracts;

public sealed record GlVoucherBridgeDeleteResponse
{
  public required string RequestId { get; init; }
  public required bool Success { get; init; }
  public string? ErrorMessage { get; init; }
}
