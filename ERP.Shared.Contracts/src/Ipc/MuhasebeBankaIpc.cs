/*
 * Defines the IPC messages for a bank voucher: a request holding header fields and one line per
 * ARP code, and a preview result that reports problems, the bank account title, the total and the
 * line count ahead of the save.
 */
namespace ERP.Shared.Contracts.Ipc;

public sealed record BankVoucherRequest
{
    public string? Number { get; init; }
    public required DateOnly Date { get; init; }
    public required string BankAccountCode { get; init; }
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to 4 when the caller leaves it unset.
    /// </summary>
    public int TrCode { get; init; } = 4;

    public required IReadOnlyList<BankVoucherLineRequest> Lines { get; init; }
}

public sealed record BankVoucherLineRequest
{
    public required string ArpCode { get; init; }
    public required decimal Amount { get; init; }
    public string? Description { get; init; }
    public string? Iban { get; init; }
    public DateOnly? DueDate { get; init; }
    public string? DocumentNumber { get; init; }
}

public sealed record BankVoucherPreviewResult
{
    public required bool Success { get; init; }
    /// <summary>
    /// Starts as an empty list when the preview finds nothing to report.
    /// </summary>
    public IReadOnlyList<string> Problems { get; init; } = [];
    public string BankAccountTitle { get; init; } = string.Empty;
    public decimal Total { get; init; }
    public int LineCount { get; init; }
    /// <summary>Set when the number is already taken, so the screen can
    /// surface the guard before the save round-trip.</summary>
    public long? ExistingRef { get; init; }
}
