using System.Collections.Generic;
using ERP.Core.Models;
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// Result of <c>IErpAccountingService.UpsertGlAccountAsync</c>. Carries
/// the persisted row so the handler can use it without re-reading.
///
/// <para><b>NOT &lt;see cref="Ipc.IpcEventEnvelope"/>.</b> Mirror of
/// <see cref="CostCenterUpsertResult"/> — plain payload for the
/// AccountingService branch of <c>IpcMessageHandler</c>'s polymorphic
/// Send dispatch.</para>
///
/// <para>Validation + DB-uniqueness collapse into <see cref="ValidationErrors"/>.</para>
/// </summary>
public sealed record GlAccountUpsertResult
{
    /// <inheritdoc cref="CostCenterUpsertResult.Success"/>
    public required bool Success { get; init; }

    /// <inheritdoc cref="CostCenterUpsertResult.WasUpdate"/>
    public required bool WasUpdate { get; init; }

    /// <summary>Persisted/updated GL account entity. Null on failure.</summary>
    public ErpGlAccount? Account { get; init; }

    /// <inheritdoc cref="CostCenterUpsertResult.ErrorMessage"/>
    public string? ErrorMessage { get; init; }

    /// <inheritdoc cref="CostCenterUpsertResult.ValidationErrors"/>
    public IReadOnlyList<ErpValidationError> ValidationErrors { get; init; } = [];
}

/// <summary>Send-shaped request for <c>DeleteGlAccount</c>. Code-only — GL accounts have no surrogate id.</summary>
public sealed record GlAccountDeleteRequest
{
    /// <summary>
    /// Sole key for the delete; GL accounts carry no surrogate id, so this code must match the
    /// stored account code.
    /// </summary>
    public required string Code { get; init; }
}

/// <summary>Send-shaped result for <c>DeleteGlAccount</c>. Fail-fast on Restrict FK violation.</summary>
public sealed record GlAccountDeleteResult
{
    /// <summary>
    /// False when the delete is refused, for example when a restricting foreign key still
    /// references the account.
    /// </summary>
    public required bool Success { get; init; }

    /// <inheritdoc cref="CostCenterDeleteResult.ErrorMessage"/>
    public string? ErrorMessage { get; init; }
}
