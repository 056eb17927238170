/*
 * Declares the sales order model: a header with status, dates, totals and lines, enums for header
 * status, line status and line kind, and a paged filter. Header status values follow the Logo
 * ORFICHE STATUS codes 1, 2 and 4, while line status values are the implicit sequence 0 to 3.
 */
namespace ERP.Core.Models.Entities;

/// <summary>Satış siparişi durumu (Logo ORFICHE STATUS 1/2/4).</summary>
public enum ErpSalesOrderStatus
{
    /// <summary>
    /// Zero is also the default for an unset Status, so a record built without a status reads as
    /// Unknown.
    /// </summary>
    Unknown = 0,
    Open = 1,
    Cancelled = 2,
    Closed = 4,
}

/// <summary>Sipariş satırının durumu.</summary>
public enum ErpSalesOrderLineStatus
{
    Open = 0,
    PartiallyDelivered,
    Closed,
    Cancelled,
}

/// <summary>Sipariş satırının türü.</summary>
public enum ErpOrderLineKind
{
    Item = 0,
}

/// <summary>Satış siparişi.</summary>
public sealed record ErpSalesOrder
{
    public string Number { get; init; } = string.Empty;
    public DateOnly Date { get; init; }
    public DateOnly? DeliveryDate { get; init; }
    public ErpSalesOrderStatus Status { get; init; }
    public string ArpCode { get; init; } = string.Empty;
    public string? ClientCode { get; init; }
    public string? DocumentNumber { get; init; }
    public string? Description { get; init; }
    public DateOnly? ShipDate { get; init; }
    public bool? Closed { get; init; }
    public string? CurrencyCode { get; init; }
    public decimal? ExchangeRate { get; init; }
    public decimal? NetTotal { get; init; }
    public decimal? GrandTotal { get; init; }
    /// <summary>
    /// Lines are appended to Logo in this list's order and paired by index with a parallel array of
    /// stock references, which must be at least as long as this list.
    /// </summary>
    public IReadOnlyList<ErpSalesOrderLine> Lines { get; init; } = [];
    public ErpProvenance? Provenance { get; init; }
    public ErpExtensionBag Extensions { get; init; } = new();
}

/// <summary>Satış siparişi satırı.</summary>
public sealed record ErpSalesOrderLine
{
    public int LineNumber { get; init; }
    public ErpOrderLineKind Kind { get; init; }
    public string ItemCode { get; init; } = string.Empty;
    public string? Description { get; init; }
    public decimal Quantity { get; init; }
    public decimal? DeliveredQuantity { get; init; }
    public string? UnitCode { get; init; }
    public decimal? UnitPrice { get; init; }
    public decimal? VatRate { get; init; }
    public ErpSalesOrderLineStatus LineStatus { get; init; }
    public ErpExtensionBag Extensions { get; init; } = new();
}

/// <summary>Satış siparişi sorgu süzgeci.</summary>
public sealed record ErpSalesOrderFilter
{
    public string? NumberPrefix { get; init; }
    public DateOnly? DateFrom { get; init; }
    public DateOnly? DateTo { get; init; }
    public ErpSalesOrderStatus? Status { get; init; }
    public string? ArpCode { get; init; }
    public int Skip { get; init; }
    /// <summary>
    /// Paging defaults to the first 100 orders when Skip and Take are left unset.
    /// </summary>
    public int Take { get; init; } = 100;
}
