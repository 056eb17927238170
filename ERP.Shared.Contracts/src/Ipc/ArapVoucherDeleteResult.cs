/*
 * Outcome of a delete: a required success flag and an optional error message.
 */
namespace ERP.Shared.Contracts.Ipc;

public sealed record ArapVoucherDeleteResult
{
    public required bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}
