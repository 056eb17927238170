/*
 * Request and response records for querying sales invoices by filter, fetching one by number and
 * upserting one, each carrying a RequestId.
 */
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts;

public sealed record SalesInvoiceBridgeQueryRequest
{
    public required string RequestId { get; init; }
    public required ErpSalesInvoiceFilter Filter { get; init; }
}

public sealed record SalesInvoiceBridgeQueryResponse
{
    public required string RequestId { get; init; }
    public required bool Success { get; init; }
    /// <summary>
    /// Required even on failure, so every response must be built with a list, possibly empty.
    /// </summary>
    public required IReadOnlyList<ErpSalesInvoice> Invoices { get; init; }

    public bool TruncatedByHardCap { get; init; }

    public string? ErrorMessage { get; init; }
}

public sealed record SalesInvoiceBridgeGetRequest
{
    public required string RequestId { get; init; }
    public required string Number { get; init; }
}

public sealed record SalesInvoiceBridgeGetResponse
{
    public required string RequestId { get; init; }
    public required bool Found { get; init; }
    /// <summary>
    /// Optional, unlike Found, so a not-found response can omit the invoice.
    /// </summary>
    public ErpSalesInvoice? Invoice { get; init; }
    public string? ErrorMessage { get; init; }
}

public sealed record SalesInvoiceBridgeUpsertRequest
{
    public required string RequestId { get; init; }
    public required ErpSalesInvoice Invoice { get; init; }
    /// <summary>
    /// Defaults to false when an initializer omits it.
    /// </summary>
    public bool ForceCreate { get; init; }
}
