using System.Collections.Generic;
using ERP.Core.Models;
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// Client request for :: fetching a single sales order by its business number.
/// </summary>
public sealed record SalesOrderGetRequest
{
    /// <summary>
    /// The sales order number to fetch.
    /// </summary>
    public required string Number { get; init; }
}

/// <summary>
/// Server response for :: fetching a single sales order.
/// </summary>
public sealed record SalesOrderGetResult
{
    /// <summary>
    /// Whether the order was found. When false, <see cref="Order"/> is null and
    /// <see cref="ErrorMessage"/> describes the reason.
    /// </summary>
    public required bool Found { get; init; }

    /// <summary>
    /// The hydrated sales order, or null if not found.
    /// </summary>
    public ErpSalesOrder? Order { get; init; }

    /// <summary>
    /// Null when found; error detail when the order number is missing or an error occurred.
    /// </summary>
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Client request payload for :: searching sales orders with optional filtering.
/// </summary>
public sealed record SalesOrderQueryRequest
{
    /// <summary>
    /// Search filter; default-constructed filter matches all orders.
    /// </summary>
    public ErpSalesOrderFilter Filter { get; init; } = new();
    
    /// <summary>
    /// Maximum number of results to return; prevents unbounded result sets.
    /// </summary>
    public int HardCap { get; init; } = 500;
}

/// <summary>
/// Server response for :: searching sales orders.
/// </summary>
public sealed record SalesOrderQueryResult
{
    /// <summary>
    /// The found sales orders.
    /// </summary>
    public required IReadOnlyList<ErpSalesOrder> Orders { get; init; }
    
    /// <summary>
    /// Total number of orders matching the filter (before hardcap).
    /// </summary>
    public required int Total { get; init; }
    
    /// <summary>
    /// True if the result set was truncated due to reaching the hardcap.
    /// </summary>
    public required bool TruncatedByHardCap { get; init; }
}
