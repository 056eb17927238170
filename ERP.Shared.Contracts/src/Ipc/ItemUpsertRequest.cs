using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// Single-item save: an empty <see cref="ErpItem.LogicalRef"/> triggers an
/// insert, otherwise an update.
/// </summary>
public sealed record ItemUpsertRequest
{
    /// <summary>The item to insert or update.</summary>
    public required ErpItem Item { get; init; }
}
