namespace ERP.Shared.Contracts.Ipc;

/// <summary>IPC request: cancel (PRSNO='&lt;x&gt; Ile Iptal'). Only applies to Cashbook vouchers.</summary>
public sealed record GlVoucherCancelRequest
{
    /// <summary>
    /// Voucher number to cancel; the cancel request is honoured only for Cashbook vouchers.
    /// </summary>
    public required string Number { get; init; }
}
