using System;
using System.Collections.Generic;

namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// Réponse de <c>dispatch.invoice.undo</c>.
/// </summary>
public sealed record DispatchInvoiceUndoResult
{
    /// <summary>
    /// <c>true</c> si toutes les opérations demandées ont réussi
    /// (détachement + cancel best-effort). Le caller distingue via
    /// <see cref="Outcome"/>.
    /// </summary>
    public required bool Success { get; init; }

    /// <summary>
    /// Code résultat. Valeurs typiques :
    /// <list type="bullet">
    ///   <item><c>Ok</c> — tout a réussi</item>
    ///   <item><c>PartialDetach</c> — certains bons détachés, d'autres échecs</item>
    ///   <item><c>DetachedButNotCancelled</c> — détachement OK, cancel KO
    ///         (caller doit retry le cancel via
    ///         <c>dispatch.cancel</c> dans un autre call)</item>
    ///   <item><c>NoDispatches</c> — la liste DispatchRefs était vide</item>
    /// </list>
    /// </summary>
    public required string Outcome { get; init; }

    /// <summary>
    /// État de chaque bon après l'opération. Permet au caller de savoir
    /// exactement ce qui a réussi avant de faire la suite.
    /// </summary>
    public IReadOnlyList<DispatchInfo> Dispatches { get; init; } = Array.Empty<DispatchInfo>();

    /// <summary>
    /// Vérifications effectuées — utile pour le diagnostic côté outil
    /// quand un détachement échoue alors que la facture existe pourtant.
    /// Ex. : "Dispatch ref=42 not found in CL_STH", "Dispatch ref=99
    /// already INVOICED=0", "Cancel returned OK warning: ...".
    /// </summary>
    public IReadOnlyList<string> Checks { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Message d'erreur fatal côté engine. Le SDK ne throw PAS — il
    /// capture l'exception et la querit sur la voie de retour.
    /// </summary>
    public string? ErrorMessage { get; init; }
}
