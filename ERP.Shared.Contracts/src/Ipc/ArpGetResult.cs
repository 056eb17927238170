/*
 * Outcome of an Arp lookup: Found is required, while Arp and ErrorMessage may be null.
 */
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts.Ipc;

public sealed record ArpGetResult
{
    public required bool Found { get; init; }
    public ErpArp? Arp { get; init; }
    public string? ErrorMessage { get; init; }
}
