/*
 * Immutable records carry the result of creating a bank voucher, a key for looking one up or
 * deleting it, and a voucher header with its lines; they hold data only, with no logic.
 */
namespace ERP.Shared.Contracts.Ipc;

/// <summary>Result of creating a bank voucher.</summary>
public sealed record BankVoucherCreateResult
{
    /// <summary>
    /// This member is required at construction, so every result states success explicitly; the
    /// other members stay null, false or empty when left unset.
    /// </summary>
    public required bool Success { get; init; }
    public long? LogicalRef { get; init; }
    public string? Number { get; init; }
    /// <summary>
    /// These lists default to empty arrays, and record equality compares them by reference, not by
    /// contents.
    /// </summary>
    public IReadOnlyList<string> Written { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Skipped { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Checks { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public bool AutoDeleted { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>Bank voucher lookup/delete key payload.</summary>
public sealed record BankVoucherKeyRequest
{
    public string? Number { get; init; }
    public long? LogicalRef { get; init; }
    /// <summary>
    /// This defaults to 4 when the sender sets no code.
    /// </summary>
    public int TrCode { get; init; } = 4;
}

/// <summary>Bank voucher header + lines.</summary>
public sealed record BankVoucherInfoResult
{
    /// <summary>
    /// This member is required, so a lookup result always states whether a voucher was found.
    /// </summary>
    public required bool Found { get; init; }
    public long? LogicalRef { get; init; }
    public string? Number { get; init; }
    public DateOnly? Date { get; init; }
    public int TrCode { get; init; }
    public bool Cancelled { get; init; }
    public decimal CreditTotal { get; init; }
    public int LineCount { get; init; }
    public int ArpLineCount { get; init; }
    public string? BankAccountCode { get; init; }
    public IReadOnlyList<BankVoucherLineInfo> Lines { get; init; } = Array.Empty<BankVoucherLineInfo>();
    public string? ErrorMessage { get; init; }
}

public sealed record BankVoucherLineInfo
{
    public long LogicalRef { get; init; }
    public string? ArpCode { get; init; }
    public decimal Amount { get; init; }
    public int TransType { get; init; }
    public int TrCode { get; init; }
    public int Sign { get; init; }
    public string? Iban { get; init; }
    public DateOnly? DueDate { get; init; }
    public string? Description { get; init; }
    public string? DocumentNumber { get; init; }
    public int ArpTrCode { get; init; }
    /// <summary>
    /// This defaults to -1 unless set, unlike Sign, which defaults to 0.
    /// </summary>
    public int ArpSign { get; init; } = -1;
}
