/*
 * Models a chart-of-accounts card and its query filter as immutable data; the filter pages with
 * Skip and Take.
 */
namespace ERP.Core.Models.Entities;

/// <summary>Muhasebe hesabının türü.</summary>
public enum ErpGlAccountType
{
    Unspecified = 0,
    Main,
    Active,
    Passive,
}

/// <summary>Muhasebe hesap kartı.</summary>
public sealed record ErpGlAccount
{
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public ErpGlAccountType AccountType { get; init; }
    /// <summary>
    /// ErpGlAccountCode derives both values from the dotted code: for 120.01.001, LevelOf gives 3
    /// and ParentOf gives 120.01. This record does not compute them itself.
    /// </summary>
    public int Level { get; init; }
    public string? ParentCode { get; init; }
    public string? CurrencyCode { get; init; }
    public string? SpecodeDefault { get; init; }
    public string? CyphCode { get; init; }
    public ErpRecordStatus Status { get; init; }
    public ErpProvenance? Provenance { get; init; }
    public ErpExtensionBag Extensions { get; init; } = new();
}

/// <summary>Muhasebe hesabı sorgu süzgeci.</summary>
public sealed record ErpGlAccountFilter
{
    /// <summary>İstekte sınır verilmediğinde dönecek en fazla hesap.</summary>
    public const int DefaultHardCap = 500;

    public string? CodePrefix { get; init; }
    public string? NameContains { get; init; }
    public ErpGlAccountType? AccountType { get; init; }
    public ErpRecordStatus? Status { get; init; }
    public int Skip { get; init; }
    /// <summary>
    /// Default page size; DefaultHardCap is a separate, larger limit of 500.
    /// </summary>
    public int Take { get; init; } = 100;
}
