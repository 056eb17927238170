/*
 * Query request with a default-constructed ErpArpFilter and a HardCap that defaults to 1000.
 */
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts.Ipc;

public sealed record ArpQueryRequest
{
    public ErpArpFilter Filter { get; init; } = new();
    public int HardCap { get; init; } = 1000;
}
