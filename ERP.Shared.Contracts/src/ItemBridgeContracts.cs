/*
 * Declares four immutable records, each with a required RequestId: one reply and three requests
 * selecting items by code, numeric reference or filter.
 */
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts;

public sealed record ItemBridgeGetRequest
{
  public required string RequestId { get; init; }
  public required string Code { get; init; }
}

public sealed record ItemBridgeGetResponse
{
  public required string RequestId { get; init; }
  public required bool Found { get; init; }
  /// <summary>
  /// Nullable; nothing in the record ties its presence to Found.
  /// </summary>
  public ErpItem? Item { get; init; }
  public string? ErrorMessage { get; init; }
}

public sealed record ItemBridgeGetByRefRequest
{
  public required string RequestId { get; init; }
  public required long LogicalRef { get; init; }
}

public sealed record ItemBridgeQueryRequest
{
  public required string RequestId { get; init; }
  public required ErpItemFilter Filter { get; init; }
}
