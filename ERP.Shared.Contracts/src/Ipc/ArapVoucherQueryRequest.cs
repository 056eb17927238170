/*
 * Query request that defaults to a new empty filter and HardCap 500.
 */
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts.Ipc;

public sealed record ArapVoucherQueryRequest
{
    public ErpArapVoucherFilter Filter { get; init; } = new();
    public int HardCap { get; init; } = 500;
}
