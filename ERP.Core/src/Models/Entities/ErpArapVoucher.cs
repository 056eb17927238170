/*
 * Holds an account voucher as plain immutable data: a header with an ordered list of lines that
 * post a debit or credit to an account code, and a filter for paging voucher queries. All members
 * are init-only, so changes are made on a copy with a with-expression.
 */
namespace ERP.Core.Models.Entities;

/// <summary>Cari hesap fişi türü (Logo CLFICHE TRCODE).</summary>
public enum ErpArapVoucherType
{
    /// <summary>
    /// Values are set explicitly and leave gaps, so casting a raw integer to this enum relies on
    /// them staying as written. A code not listed here casts to an unnamed value, not to Undefined.
    /// </summary>
    Undefined = 0,
    AccrualReceivable = 1,
    AccrualPayable = 2,
    DebtWithPayment = 3,
    CreditWithPayment = 4,
    InitialBalance = 12,
    DebitCreditFlipCorrection = 70,
}

/// <summary>Cari hesap fişi (borç/alacak dekontu).</summary>
public sealed record ErpArapVoucher
{
    public string Number { get; init; } = string.Empty;
    public DateOnly Date { get; init; }
    public ErpArapVoucherType Type { get; init; }
    public string? Description { get; init; }
    public string? DocumentNumber { get; init; }
    public IReadOnlyList<ErpArapVoucherLine> Lines { get; init; } = [];
    public ErpProvenance? Provenance { get; init; }
    public ErpExtensionBag Extensions { get; init; } = new();
}

/// <summary>Cari hesap fişi satırı.</summary>
public sealed record ErpArapVoucherLine
{
    public int LineNumber { get; init; }
    public string ArpCode { get; init; } = string.Empty;
    public string? AuxiliaryCode { get; init; }
    public decimal Debit { get; init; }
    public decimal Credit { get; init; }
    public string? Description { get; init; }
    public string? CurrencyCode { get; init; }
    public decimal? ExchangeRate { get; init; }
    public ErpExtensionBag Extensions { get; init; } = new();
}

/// <summary>Cari hesap fişi sorgu süzgeci.</summary>
public sealed record ErpArapVoucherFilter
{
    public string? NumberPrefix { get; init; }
    public DateOnly? DateFrom { get; init; }
    public DateOnly? DateTo { get; init; }
    public ErpArapVoucherType? Type { get; init; }
    public string? ArpCode { get; init; }
    public int? CommandTimeoutSeconds { get; init; }
    public int Skip { get; init; }
    public int Take { get; init; } = 100;
}
