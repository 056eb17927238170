using System.Collections.Generic;
using ERP.Core.Models;
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts.Ipc;

/// <summary>Send-shaped request for <c>GetGlVoucher(number)</c>.</summary>
public sealed record GlVoucherGetRequest
{
    public required string Number { get; init; }
}

/// <summary>
/// Send-shaped result for <c>GetGlVoucher</c>. <see cref="Found"/> distinguishes
/// "voucher doesn't exist" from server errors — the .Send convention can't
/// encode "no entity" as success on its own.
/// </summary>
public sealed record GlVoucherGetResult
{
    /// <summary>
    /// False with a null ErrorMessage means the voucher does not exist; a set ErrorMessage signals
    /// a server error instead.
    /// </summary>
    public required bool Found { get; init; }

    public ErpGlVoucher? Voucher { get; init; }

    public string? ErrorMessage { get; init; }
}

/// <summary>Send-shaped request for <c>QueryGlVouchers</c>. Mirrors <see cref="CostCenterQueryRequest"/> shape.</summary>
public sealed record GlVoucherQueryRequest
{
    /// <summary>
    /// Defaults to an empty filter, so a request that sets nothing queries without filter criteria
    /// rather than sending null.
    /// </summary>
    public ErpGlVoucherFilter Filter { get; init; } = new();

    /// <summary>
    /// Defaults to 500 rows; when the match count exceeds this cap, the result sets
    /// TruncatedByHardCap.
    /// </summary>
    public int HardCap { get; init; } = 500;
}

/// <summary>Send-shaped result for <c>QueryGlVouchers</c>. Mirrors <see cref="CostCenterQueryResult"/>.</summary>
public sealed record GlVoucherQueryResult
{
    public required IReadOnlyList<ErpGlVoucher> Vouchers { get; init; }

    /// <summary>
    /// Count of all matches, which can exceed the number of returned vouchers when the hard cap
    /// truncates the list.
    /// </summary>
    public required int Total { get; init; }

    public required bool TruncatedByHardCap { get; init; }
}

/// <summary>Send-shaped request for <c>UpsertGlVoucher</c>. <see cref="ForceCreate"/> propagates TryCreate semantics for update paths.</summary>
public sealed record GlVoucherUpsertRequest
{
    public required ErpGlVoucher Voucher { get; init; }

    /// <summary>
    /// Requests create semantics even when the voucher could be treated as an update.
    /// </summary>
    public bool ForceCreate { get; init; }
}

/// <summary>
/// Result of <c>IErpAccountingService.UpsertGlVoucherAsync</c>. Carries the
/// persisted voucher (with server-assigned # when generator used) so Shell
/// can render the saved row without a follow-up Get roundtrip.
///
/// <para><b>NOT &lt;see cref="Ipc.IpcEventEnvelope"/>.</b> Mirrors
/// <c>SalesInvoicePostingResult</c> — Send endpoints don't use the event
/// envelope. Validation + UNIQUE/FK collapse into <see cref="ValidationErrors"/>.</para>
/// </summary>
public sealed record GlVoucherUpsertResult
{
    public required bool Success { get; init; }

    public required bool WasUpdate { get; init; }

    /// <summary>Persisted/updated voucher with server-assigned # (when generator used). Null on failure.</summary>
    public ErpGlVoucher? Voucher { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Defaults to an empty list so callers can enumerate it without a null check; UNIQUE and FK
    /// failures also land here.
    /// </summary>
    public IReadOnlyList<ErpValidationError> ValidationErrors { get; init; } = [];
}
