using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// Filtered list result. <see cref="Items"/> is the page (capped by
/// <see cref="ItemQueryRequest.HardCap"/>); <see cref="Total"/> is the
/// pre-cap match count. The pair lets the caller surface
/// "showing 1,000 of N" without a second round-trip.
/// </summary>
public sealed record ItemQueryResult
{
    /// <summary>
    /// Holds at most the request's row cap. When the cap cuts rows, Total stays at the pre-cap
    /// count, so a cap of 1,000 with 2,500 matches returns 1,000 items and Total 2,500.
    /// </summary>
    public required IReadOnlyList<ErpItem> Items { get; init; }

    /// <summary>Total matching rows reported by the child (pre-cap).</summary>
    public required int Total { get; init; }

    /// <summary>True when <see cref="Items"/>.Count was capped below <see cref="Total"/>.</summary>
    public required bool TruncatedByHardCap { get; init; }
}
