/*
 * Request and response records for a sales-order bridge, matched by RequestId; each response
 * reports Success with optional ErrorMessage text.
 */
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts;

public sealed record SalesOrderBridgeUpsertResponse
{
    public required string RequestId { get; init; }
    public required bool Success { get; init; }
    /// <summary>
    /// False unless set, which is also its value on failed responses.
    /// </summary>
    public bool WasUpdate { get; init; }
    public ErpSalesOrder? Order { get; init; }
    public string? ErrorMessage { get; init; }
}

public sealed record SalesOrderBridgeDeleteRequest
{
    public required string RequestId { get; init; }
    public required string Number { get; init; }
}

public sealed record SalesOrderBridgeDeleteResponse
{
    public required string RequestId { get; init; }
    public required bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}
