/*
 * Request that names the voucher to delete by its required Number.
 */
namespace ERP.Shared.Contracts.Ipc;

public sealed record ArapVoucherDeleteRequest
{
    public required string Number { get; init; }
}
