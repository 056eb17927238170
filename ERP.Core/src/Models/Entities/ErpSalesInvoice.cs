/*
 * Defines the sales invoice data exchanged with the provider layer: a header record that holds its
 * lines, provenance and a case-insensitive extension bag, an invoice-type enum keyed to Logo
 * TRCODE values, and a paged query filter. The upsert takes an ErpSalesInvoice, checks its account
 * and number, and returns a copy with the posted number, LOGICALREF and provenance filled in.
 */
namespace ERP.Core.Models.Entities;

/// <summary>
/// Satış faturası türü (Logo INVOICE TRCODE). Aynı TRCODE'u gösteren adlar aynı değeri taşır.
/// </summary>
public enum ErpSalesInvoiceType
{
    None = 0,
    ServiceWholesale = 3,
    /// <summary>
    /// Alias names compile to the same number, so Enum.ToString on 3 may print either name, and the
    /// two names can't be separate switch cases; compare values, not names.
    /// </summary>
    EFaturaSales = ServiceWholesale,
    ServiceRetail = 4,
    EIrsaliyeSales = ServiceRetail,
    Wholesale = 7,
    SalesRetail = Wholesale,
    Retail = 8,
    SalesWholesale = Retail,
}

/// <summary>Satış faturası.</summary>
public sealed record ErpSalesInvoice
{
    /// <summary>
    /// The value "~" makes the upsert skip the number lookup and create a new invoice; the fiche
    /// number read back after posting then replaces it, when it can be read.
    /// </summary>
    public string Number { get; init; } = string.Empty;
    public DateOnly Date { get; init; }
    public TimeOnly? Time { get; init; }
    public ErpSalesInvoiceType InvoiceType { get; init; }
    /// <summary>
    /// Must be non-blank and name an existing account, or the upsert fails before any Logo object
    /// is opened.
    /// </summary>
    public string ArpCode { get; init; } = string.Empty;
    public string? DocumentNumber { get; init; }
    public string? Description { get; init; }
    public string? AuxilCode { get; init; }
    public string? CurrencyCode { get; init; }
    public string? Currency { get; init; }
    public string? TranslationCode { get; init; }
    public string? Status { get; init; }
    public string? SubUnitSetCode { get; init; }
    public string? SalesmanCode { get; init; }
    public string? BranchCode { get; init; }
    public string? WarehouseCode { get; init; }
    public string? ResponsibilityCode { get; init; }
    /// <summary>Kaydın Logo anahtarı; verilirse kayıt güncellenir.</summary>
    public long? LogicalRef { get; init; }
    public decimal? ExchangeRate { get; init; }
    public decimal? NetTotal { get; init; }
    public decimal? GrandTotal { get; init; }
    public IReadOnlyList<ErpSalesInvoiceLine> Lines { get; init; } = [];
    public ErpProvenance? Provenance { get; init; }
    /// <summary>
    /// A copy made with `with` shares this same bag instance unless a new one is assigned.
    /// </summary>
    public ErpExtensionBag Extensions { get; init; } = new();
}

/// <summary>Satış faturası satırı.</summary>
public sealed record ErpSalesInvoiceLine
{
    public int LineNumber { get; init; }
    public string ItemCode { get; init; } = string.Empty;
    public string? Description { get; init; }
    public decimal Quantity { get; init; }
    public string? UnitCode { get; init; }
    public decimal? UnitPrice { get; init; }
    public decimal? VatRate { get; init; }
    public decimal? LineTotal { get; init; }
    public ErpExtensionBag Extensions { get; init; } = new();
}

/// <summary>Satış faturası sorgu süzgeci.</summary>
public sealed record ErpSalesInvoiceFilter
{
    public string? NumberPrefix { get; init; }
    public DateOnly? DateFrom { get; init; }
    public DateOnly? DateTo { get; init; }
    public ErpSalesInvoiceType? InvoiceType { get; init; }
    public string? ArpCode { get; init; }
    public int? Top { get; init; }
    /// <summary>Fatura başına okunacak en fazla satır; null ise sınırsız.</summary>
    public int? MaxDetailRows { get; init; }
    public int Skip { get; init; }
    public int Take { get; init; } = 100;
}
