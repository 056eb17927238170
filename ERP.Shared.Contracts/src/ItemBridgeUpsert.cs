using System.Text.Json.Serialization;
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts;

/// <summary>Upsert one ERP item.</summary>
public sealed record ItemBridgeUpsertRequest
{
    /// <summary>
    /// Echoed back in ItemBridgeUpsertResponse.RequestId to pair the reply with this call.
    /// </summary>
    public required string RequestId { get; init; }
    public required ErpItem Item { get; init; }
}

public sealed record ItemBridgeUpsertResponse
{
    public required string RequestId { get; init; }
    public required bool Success { get; init; }
    /// <summary>Engine chose Update rather than Add (value already exists).</summary>
    public bool WasUpdate { get; init; }
    /// <summary>The saved item (so master can write back AbsoluteEntry).</summary>
    public ErpItem? Item { get; init; }
    /// <summary>
    /// Set when Success is false; WasUpdate and Item then carry no saved result.
    /// </summary>
    public string? ErrorMessage { get; init; }
}

public sealed record ItemBridgeDeleteRequest
{
    /// <summary>
    /// Echoed back in ItemBridgeDeleteResponse.RequestId.
    /// </summary>
    public required string RequestId { get; init; }
    /// <summary>PK (ItemCode). Required.</summary>
    public required string Code { get; init; }
}

/// <summary>Result of an engine-level item delete.</summary>
public sealed record ItemBridgeDeleteResponse
{
    public required string RequestId { get; init; }
    public required bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}
