/*
 * Query outcome holding the returned Arps, a Total count and a TruncatedByHardCap flag, all three
 * required.
 */
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts.Ipc;

public sealed record ArpQueryResult
{
    public required IReadOnlyList<ErpArp> Arps { get; init; }
    public required int Total { get; init; }
    public required bool TruncatedByHardCap { get; init; }
}
