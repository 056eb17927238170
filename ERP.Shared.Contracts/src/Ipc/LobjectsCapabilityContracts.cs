/*
 * Request and result records for sales-order upsert and delete over IPC, immutable through
 * init-only properties.
 */
using System;
using ERP.Core.Models.Entities;
using ERP.Core.Models;
using System.Collections.Generic;

namespace ERP.Shared.Contracts.Ipc;

public sealed record SalesOrderUpsertRequest
{
    public required ErpSalesOrder Order { get; init; }
    /// <summary>
    /// Defaults to false when omitted.
    /// </summary>
    public bool ForceCreate { get; init; }
}

public sealed record SalesOrderUpsertResult
{
    public required bool Success { get; init; }
    public required bool WasUpdate { get; init; }
    public ErpSalesOrder? Order { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a result built without validation errors yields an empty list
    /// rather than null.
    /// </summary>
    public IReadOnlyList<ErpValidationError> ValidationErrors { get; init; } = Array.Empty<ErpValidationError>();
}

public sealed record SalesOrderDeleteRequest
{
    public required string Number { get; init; }
}

public sealed record SalesOrderDeleteResult
{
    public required bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}
