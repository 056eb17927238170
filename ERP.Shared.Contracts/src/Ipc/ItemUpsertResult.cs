using ERP.Core.Models;
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts.Ipc;

/// <summary>Result of an <see cref="ItemUpsertRequest"/>.</summary>
public sealed record ItemUpsertResult
{
    public required bool Success { get; init; }

    /// <summary>True when an existing item was updated; false when a new one was inserted.</summary>
    public required bool WasUpdate { get; init; }

    /// <summary>The saved item; null on failure.</summary>
    public ErpItem? Item { get; init; }

    public string? ErrorMessage { get; init; }

    public IReadOnlyList<ErpValidationError> ValidationErrors { get; init; } = [];
}
