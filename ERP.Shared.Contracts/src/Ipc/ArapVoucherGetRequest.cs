/*
 * Names the voucher to fetch by its required Number string.
 */
namespace ERP.Shared.Contracts.Ipc;

public sealed record ArapVoucherGetRequest
{
    public required string Number { get; init; }
}
