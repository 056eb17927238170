namespace ERP.Shared.Contracts.Ipc;

/// <summary>IPC request: Delete a <c>gl_vouchers</c> + <c>gl_voucher_serials</c> row by voucher number.</summary>
public sealed record GlVoucherDeleteRequest
{
    /// <summary>
    /// Voucher number used to find the rows to delete; required, so deserialization fails when it
    /// is absent.
    /// </summary>
    public required string Number { get; init; }
}
