using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// Filter-driven item list query. Wraps <see cref="ErpItemFilter"/> and
/// applies a row cap (<see cref="HardCap"/>) so an unbounded filter cannot
/// flood the parent process. The cap defaults to 1000.
/// </summary>
public sealed record ItemQueryRequest
{
    /// <summary>Filter applied to the query.</summary>
    public ErpItemFilter Filter { get; init; } = new();

    /// <summary>Maximum rows returned.</summary>
    public int HardCap { get; init; } = 1_000;
}
