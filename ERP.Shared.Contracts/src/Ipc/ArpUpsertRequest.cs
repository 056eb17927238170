/*
 * Upsert request that carries the Arp entity, which must be supplied.
 */
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts.Ipc;

public sealed record ArpUpsertRequest
{
    public required ErpArp Arp { get; init; }
}
