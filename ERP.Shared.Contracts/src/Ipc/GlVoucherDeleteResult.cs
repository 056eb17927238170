/*
 * Reports whether a voucher removal succeeded, with an optional error message.
 */
namespace ERP.Shared.Contracts.Ipc;

/// <summary>IPC response for delete/cancel.</summary>
public sealed record GlVoucherDeleteResult
{
    public required bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}
