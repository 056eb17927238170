/*
 * Request that looks up a single Arp entity by its required Code.
 */
namespace ERP.Shared.Contracts.Ipc;

public sealed record ArpGetRequest
{
    public required string Code { get; init; }
}
