/*
 * Defines the IPC messages for saving and deleting an ARP record: an upsert outcome carrying the
 * record or its errors, and a code-keyed delete request with its result.
 */
using ERP.Core.Models;
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts.Ipc;

public sealed record ArpUpsertResult
{
    public required bool Success { get; init; }
    public required bool WasUpdate { get; init; }
    public ErpArp? Arp { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// Starts as an empty list when no errors are set.
    /// </summary>
    public IReadOnlyList<ErpValidationError> ValidationErrors { get; init; } = [];
}

public sealed record ArpDeleteRequest
{
    public required string Code { get; init; }
}

public sealed record ArpDeleteResult
{
    public required bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}
