using System.Collections.Generic;
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts;

/// <summary>Query a sales order by its human-readable Number.</summary>
public sealed record SalesOrderBridgeGetRequest
{
    /// <summary>Caller-assigned identifier to match request/response.</summary>
    public required string RequestId { get; init; }

    /// <summary>The order number.</summary>
    public required string Number { get; init; }
}

/// <summary>Response to a SalesOrderBridgeGetRequest.</summary>
public sealed record SalesOrderBridgeGetResponse
{
    /// <summary>Echoes request RequestId.</summary>
    public required string RequestId { get; init; }

    /// <summary>True if a matching order was found.</summary>
    public required bool Found { get; init; }

    /// <summary>The order, or null when Found=false.</summary>
    public ErpSalesOrder? Order { get; init; }

    /// <summary>Failure descriptor.</summary>
    public string? ErrorMessage { get; init; }
}

/// <summary>Query a batch of sales orders with a filter.</summary>
public sealed record SalesOrderBridgeQueryRequest
{
    /// <summary>Caller-assigned identifier to match request/response.</summary>
    public required string RequestId { get; init; }

    /// <summary>The filter to apply.</summary>
    public required ErpSalesOrderFilter Filter { get; init; }
}

/// <summary>Sales orders matching a filter.</summary>
public sealed record SalesOrderBridgeQueryResponse
{
    /// <summary>Echoes request RequestId.</summary>
    public required string RequestId { get; init; }

    /// <summary>True on successful query.</summary>
    public required bool Success { get; init; }

    /// <summary>The matching orders.</summary>
    public required IReadOnlyList<ErpSalesOrder> Orders { get; init; }

    /// <summary>True when the underlying query hit the hard row cap.</summary>
    public bool TruncatedByHardCap { get; init; }

    /// <summary>Failure descriptor.</summary>
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Insert or update a single sales order.
/// </summary>
public sealed record SalesOrderBridgeUpsertRequest
{
    /// <summary>Caller-assigned identifier to match request/response.</summary>
    public required string RequestId { get; init; }

    /// <summary>The order to insert or update.</summary>
    public required ErpSalesOrder Order { get; init; }

    /// <summary>
    /// Requests that the peer create the order rather than update an existing one.
    /// </summary>
    public bool ForceCreate { get; init; }
}
