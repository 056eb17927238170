/*
 * Carries a debt-close outcome over IPC: a success flag, PaytransState snapshots before and after,
 * the amount closed, changed rows, and any error details.
 */
namespace ERP.Shared.Contracts.Ipc;

public sealed record DebtCloseResult
{
    public bool Success { get; init; }
    /// <summary>
    /// Defaults to "failed", in line with Success defaulting to false.
    /// </summary>
    public string Outcome { get; init; } = "failed";
    public PaytransState? Before { get; init; }
    public PaytransState? After { get; init; }
    public decimal ClosedAmount { get; init; }
    public List<PaytransChange> ChangedRows { get; init; } = new();
    public int? LogoErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
    public List<string> Checks { get; init; } = new();
}
