using System.Collections.Generic;
using System.Threading;
using ERP.Core.Models;
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// Server response for :: request listing sales invoices with optional filtering.
/// </summary>
public sealed record SalesInvoiceQueryResult
{
    /// <summary>
    /// The found invoices.
    /// </summary>
    public required IReadOnlyList<ErpSalesInvoice> Invoices { get; init; }

    /// <summary>
    /// Total number of matching invoices.
    /// </summary>
    public required int Total { get; init; }

    /// <summary>
    /// Set when the result was truncated at the hard cap.
    /// </summary>
    public required bool TruncatedByHardCap { get; init; }
}

/// <summary>
/// Client request payload for :: upserting a sales invoice.
/// </summary>
public sealed record SalesInvoiceUpsertRequest
{
    /// <summary>
    /// The invoice to upsert (insert if Id is 0, otherwise update).
    /// Lines in the invoice are inserted/updated transactionally.
    /// </summary>
    public required ErpSalesInvoice Invoice { get; init; }

    /// <summary>
    /// Set true to force a new insert even if <see cref="ErpSalesInvoice.Id"/> is non-zero.
    /// Use only when the caller has confirmed the id is valid.
    /// </summary>
    public bool ForceCreate { get; init; }
}

/// <summary>
/// Server response for :: upserting a sales invoice.
/// </summary>
public sealed record SalesInvoiceUpsertResult
{
    /// <summary>
    /// Result code corresponding to <see cref="ERP.Core.Interfaces.ICoreErpDataAccess.UpsertSalesInvoiceAsync(ErpSalesInvoice, CancellationToken)"/>.
    /// </summary>
    public required bool Success { get; init; }

    /// <summary>
    /// True when the invoice was updated; false when inserted.
    /// </summary>
    public required bool WasUpdate { get; init; }

    /// <summary>
    /// The invoice after upsert, including generated/allocated number (always set on success).
    /// </summary>
    public ErpSalesInvoice? Invoice { get; init; }

    /// <summary>
    /// Null on success; error detail on failure.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Structured validation errors (structural, header, line, tax, totals) that caused the upsert to be rejected.
    /// Empty when <see cref="Success"/> is true or the rejection was a server/persistence error.
    /// </summary>
    public IReadOnlyList<ErpValidationError> ValidationErrors { get; init; } = System.Array.Empty<ErpValidationError>();
}

/// <summary>
/// Client request payload for :: deleting a sales invoice by its number.
/// </summary>
public sealed record SalesInvoiceDeleteRequest
{
    /// <summary>
    /// The invoice number to delete.
    /// </summary>
    public required string Number { get; init; }
}

/// <summary>
/// Server response for :: deleting a sales invoice.
/// </summary>
public sealed record SalesInvoiceDeleteResult
{
    /// <summary>
    /// Result code corresponding to <see cref="ERP.Core.Interfaces.ICoreErpDataAccess.DeleteSalesInvoiceAsync(string, CancellationToken)"/>.
    /// </summary>
    public required bool Success { get; init; }

    /// <summary>
    /// Null on success; error detail on failure.
    /// </summary>
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Client request payload for :: reading one sales invoice by its number.
/// </summary>
public sealed record SalesInvoiceGetRequest
{
    public required string Number { get; init; }
}

/// <summary>
/// Server response for :: reading one sales invoice. Found = false with a null ErrorMessage means
/// the invoice does not exist.
/// </summary>
public sealed record SalesInvoiceGetResult
{
    public required bool Found { get; init; }
    public ErpSalesInvoice? Invoice { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Client request payload for :: listing sales invoices with optional filtering.
/// </summary>
public sealed record SalesInvoiceQueryRequest
{
    public ErpSalesInvoiceFilter Filter { get; init; } = new();

    /// <summary>Defaults to 500 invoices; the result sets TruncatedByHardCap when cut.</summary>
    public int HardCap { get; init; } = 500;
}
