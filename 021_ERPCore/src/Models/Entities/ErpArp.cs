namespace ERP.Core.Models.Entities;

/// <summary>Cari hesabın türü.</summary>
public enum ErpArpKind
{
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
    public string? CountryCode { get; init; }
    public string? PaymentPlanCode { get; init; }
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
