/*
 * Models an item card, its variants and a paging filter as immutable data. Optional collections
 * such as Barcodes and Variants default to null rather than an empty list, so readers must tell
 * "not provided" apart from "none". A variant's Characteristics default to empty.
 */
namespace ERP.Core.Models.Entities;

/// <summary>Malzeme kartı türü (Logo CARDTYPE 1–5).</summary>
public enum ErpItemCardType
{
    /// <summary>
    /// Zero is the default for an unset CardType. The other values are explicit, so a raw integer
    /// cast keeps its meaning.
    /// </summary>
    Unknown = 0,
    Goods = 1,
    Service = 2,
    Fixture = 3,
    Expense = 4,
    Promotion = 5,
}

/// <summary>Malzeme (stok/hizmet) kartı.</summary>
public sealed record ErpItem
{
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? Name2 { get; init; }
    public string? AuxilCode { get; init; }
    public ErpItemCardType CardType { get; init; }
    public string? UnitSetCode { get; init; }
    public string? MainUnitCode { get; init; }
    public IReadOnlyList<string>? Barcodes { get; init; }
    public decimal? SalesPrice { get; init; }
    public decimal? PurchasePrice { get; init; }
    /// <summary>
    /// Three separate nullable rates. Null means no value was set, which differs from a rate of
    /// zero.
    /// </summary>
    public decimal? VatRate { get; init; }
    public decimal? SalesVatRate { get; init; }
    public decimal? ReturnVatRate { get; init; }
    public ErpRecordStatus Status { get; init; }
    public string? SpecodeDefault { get; init; }
    public string? CyphCode { get; init; }
    public string? GroupCode { get; init; }
    public string? SpecialCode2 { get; init; }
    public string? SpecialCode3 { get; init; }
    public string? SpecialCode4 { get; init; }
    public string? SpecialCode5 { get; init; }
    public string? ProducerCode { get; init; }
    public string? GtipCode { get; init; }
    public int? TrackType { get; init; }
    public bool? LocationTracking { get; init; }
    public IReadOnlyList<ErpItemVariant>? Variants { get; init; }
    public ErpProvenance? Provenance { get; init; }
    public ErpExtensionBag Extensions { get; init; } = new();
}

/// <summary>Malzemenin varyantı: kodu ve özellik/değer çiftleri.</summary>
public sealed record ErpItemVariant
{
    /// <summary>
    /// Variants compare by value, but the Characteristics list compares by reference. Two variants
    /// with equal but separate lists are therefore not equal.
    /// </summary>
    public string Code { get; init; } = string.Empty;
    public IReadOnlyList<ErpItemCharacteristic> Characteristics { get; init; } = [];
}

/// <summary>Varyantın bir özelliği (özellik kodu = değer).</summary>
public sealed record ErpItemCharacteristic(string CharCode, string Value);

/// <summary>Malzeme sorgu süzgeci.</summary>
public sealed record ErpItemFilter
{
    public string? CodePrefix { get; init; }
    public string? NameContains { get; init; }
    public ErpItemCardType? CardType { get; init; }
    public ErpRecordStatus? Status { get; init; }
    public int Skip { get; init; }
    /// <summary>
    /// Default page size when the caller does not set Take.
    /// </summary>
    public int Take { get; init; } = 100;
}
