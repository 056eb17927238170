/*
 * Models a journal voucher with its lines and a paging filter as immutable data.
 * ErpGlVoucherValidator checks a voucher and fills in its totals.
 */
namespace ERP.Core.Models.Entities;

/// <summary>Muhasebe fişi türü (Logo EMFICHE TRCODE 1–7).</summary>
public enum ErpGlVoucherType
{
    /// <summary>
    /// Zero is the default for an unset Type. Values 1 to 7 are explicit, so integer casts keep
    /// their meaning.
    /// </summary>
    Unknown = 0,
    AccrualOpening = 1,
    Revaluation = 2,
    Closing = 3,
    Transfer = 4,
    Closure = 5,
    Opening = 6,
    Calculating = 7,
}

/// <summary>Muhasebe (yevmiye) fişi.</summary>
public sealed record ErpGlVoucher
{
    public string Number { get; init; } = string.Empty;
    public DateOnly Date { get; init; }
    public ErpGlVoucherType Type { get; init; }
    public string? Description { get; init; }
    public string? DocumentNumber { get; init; }
    public bool IsCancelled { get; init; }
    /// <summary>
    /// These are plain stored values. WithComputedTotals overwrites both with the line sums, and
    /// TryFail compares those sums, not these fields. Lines of 100 debit and 100 credit give 100
    /// and 100.
    /// </summary>
    public decimal TotalDebit { get; init; }
    public decimal TotalCredit { get; init; }
    public IReadOnlyList<ErpGlVoucherLine> Lines { get; init; } = [];
    public ErpProvenance? Provenance { get; init; }
    public ErpExtensionBag Extensions { get; init; } = new();
}

/// <summary>Muhasebe fişi satırı: bir hesaba borç ya da alacak.</summary>
public sealed record ErpGlVoucherLine
{
    public int LineNumber { get; init; }
    public string AccountCode { get; init; } = string.Empty;
    public string? CostCenterCode { get; init; }
    public string? ProjectCode { get; init; }
    /// <summary>
    /// Example: Debit 50 with Credit 0 passes validation, while 50 and 50, or 0 and 0, fails with
    /// debit_xor_credit.
    /// </summary>
    public decimal Debit { get; init; }
    public decimal Credit { get; init; }
    public string? Description { get; init; }
    public string? CurrencyCode { get; init; }
    public decimal? ExchangeRate { get; init; }
    public ErpExtensionBag Extensions { get; init; } = new();
}

/// <summary>Muhasebe fişi sorgu süzgeci.</summary>
public sealed record ErpGlVoucherFilter
{
    public string? NumberPrefix { get; init; }
    public DateOnly? DateFrom { get; init; }
    public DateOnly? DateTo { get; init; }
    public ErpGlVoucherType? Type { get; init; }
    public string? AccountCode { get; init; }
    public int Skip { get; init; }
    public int Take { get; init; } = 100;
}
