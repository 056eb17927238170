using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// Result of an <see cref="ItemGetRequest"/>. <see cref="Found"/> distinguishes
/// "not found at all" from a hard failure — the latter is conveyed by the
/// outer <see cref="IpcResponse{TPayload}.Success"/> = <c>false</c>.
/// </summary>
public sealed record ItemGetResult
{
    /// <summary>True when the lookup resolved to a row; false when no item matched (no error).</summary>
    public required bool Found { get; init; }

    /// <summary>Resolved item when <see cref="Found"/> = true; null otherwise.</summary>
    public ErpItem? Item { get; init; }

    /// <summary>Optional operator-readable detail when the child encountered a soft failure.</summary>
    public string? ErrorMessage { get; init; }
}
