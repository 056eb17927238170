using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts;

/// <summary>
/// Upsert response for a SalesInvoice bridge request. WasUpdate=true means
/// the peer found an existing row and updated it in place;
/// false means a new row was created.
/// </summary>
public sealed record SalesInvoiceBridgeUpsertResponse
{
    /// <summary>Echoes the request's RequestId for matching.</summary>
    public required string RequestId { get; init; }

    /// <summary>True if the peer successfully upserted the invoice.</summary>
    public required bool Success { get; init; }

    /// <summary>Whether the peer updated an existing row (vs. creating new).</summary>
    public bool WasUpdate { get; init; }

    /// <summary>The persisted invoice.</summary>
    public ErpSalesInvoice? Invoice { get; init; }

    /// <summary>Failure descriptor.</summary>
    public string? ErrorMessage { get; init; }
}

/// <summary>Delete request for a SalesInvoice by its human-readable Number.</summary>
public sealed record SalesInvoiceBridgeDeleteRequest
{
    /// <summary>Caller-assigned identifier to match request/response.</summary>
    public required string RequestId { get; init; }

    /// <summary>The Number of the invoice to delete.</summary>
    public required string Number { get; init; }
}

/// <summary>Delete response.</summary>
public sealed record SalesInvoiceBridgeDeleteResponse
{
    /// <summary>Echoes request RequestId.</summary>
    public required string RequestId { get; init; }

    /// <summary>True if the delete succeeded.</summary>
    public required bool Success { get; init; }

    /// <summary>Failure descriptor.</summary>
    public string? ErrorMessage { get; init; }
}
