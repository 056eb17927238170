namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// Single-item lookup by LOGO's internal <c>LOGICALREF</c> — the canonical row
/// identifier. The PLU code can be amended without invalidating references,
/// so callers that hold a reference load by LogicalRef.
/// </summary>
public sealed record ItemGetByRefRequest
{
    /// <summary>LOGO <c>LOGICALREF</c> of the row to load.</summary>
    public required long LogicalRef { get; init; }
}
