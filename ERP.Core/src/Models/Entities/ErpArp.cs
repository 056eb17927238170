/*
 * Models an account card and its query filter as immutable data with init-only members. Most
 * fields are nullable, so an unread or unset value stays distinct from an empty one. The nullable
 * usage flags pair with ErpArpUsage, whose Default reads Kind and whose IsForeign reads the
 * country fields.
 */
namespace ERP.Core.Models.Entities;

/// <summary>Cari hesabın türü.</summary>
public enum ErpArpKind
{
    /// <summary>
    /// Unknown, Mixed and Other are neither Customer nor Supplier, so ErpArpUsage.Default opens
    /// both purchase and sales for them.
    /// </summary>
    Unknown = 0,
    Customer,
    Supplier,
    Mixed,
    Other,
}

/// <summary>Cari hesap (müşteri/tedarikçi) kartı.</summary>
public sealed record ErpArp
{
    public string Code { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string? Name { get; init; }
    public string? Surname { get; init; }
    public ErpArpKind Kind { get; init; }
    public ErpRecordStatus Status { get; init; }
    public string? TaxNumber { get; init; }
    public string? TaxOffice { get; init; }
    public string? IdentityNo { get; init; }
    /// <summary>
    /// ErpArpUsage.IsForeign checks this code first and looks at CountryName only when the code is
    /// blank. TR, TUR and 90 count as domestic in any letter case.
    /// </summary>
    public string? CountryCode { get; init; }
    public string? PaymentPlanCode { get; init; }
    public string? CountryName { get; init; }
    public string? City { get; init; }
    public string? Town { get; init; }
    public string? District { get; init; }
    public string? PostalCode { get; init; }
    public string? Address1 { get; init; }
    public string? Address2 { get; init; }
    public string? Phone1 { get; init; }
    public string? Phone2 { get; init; }
    public string? CellPhone { get; init; }
    public string? Fax { get; init; }
    public string? Email { get; init; }
    public string? WebAddress { get; init; }
    public string? Contact { get; init; }
    public string? TaxOfficeCode { get; init; }
    public string? AccountingCode { get; init; }
    public string? AuthCode { get; init; }
    public string? SpecialCode1 { get; init; }
    public string? SpecialCode2 { get; init; }
    public string? SpecialCode3 { get; init; }
    public string? SpecialCode4 { get; init; }
    public string? SpecialCode5 { get; init; }
    public bool? IsPersonCompany { get; init; }
    public decimal? RiskLimit { get; init; }
    public bool? EInvoiceUser { get; init; }
    public int? EInvoiceProfile { get; init; }
    public string? EInvoicePostLabel { get; init; }
    public string? EArchiveEmail { get; init; }
    /// <summary>Alış/satış/ithalat/ihracat/finans kullanımı; null ise yeni kartta <see cref="ErpArpUsage.Default"/>.</summary>
    public bool? PurchaseBrowse { get; init; }
    /// <summary>
    /// Example for a new Customer card with CountryCode DE: IsForeign is true, so Default gives
    /// purchase false, sales true, import false, export true and finance true.
    /// </summary>
    public bool? SalesBrowse { get; init; }
    public bool? ImportBrowse { get; init; }
    public bool? ExportBrowse { get; init; }
    public bool? FinanceBrowse { get; init; }
    public ErpProvenance? Provenance { get; init; }
    public ErpExtensionBag Extensions { get; init; } = new();
}

/// <summary>Cari sorgu süzgeci.</summary>
public sealed record ErpArpFilter
{
    public string? CodePrefix { get; init; }
    public string? TitleContains { get; init; }
    public ErpArpKind? Kind { get; init; }
    public ErpRecordStatus? Status { get; init; }
    public int Skip { get; init; }
    public int Take { get; init; } = 100;
}
