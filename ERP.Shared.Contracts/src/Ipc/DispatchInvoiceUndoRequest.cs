using System;
using System.Collections.Generic;

namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// Retirer des bons de livraison d'une facture.
/// <para>
/// Stratégie en deux temps, côté engine :
/// </para>
/// <list type="number">
///   <item>
///     <description>
///       <b>Détachement</b> — pour chaque bon listé dans
///       <see cref="DispatchRefs"/>, l'engine remet les colonnes
///       <c>INVOICED = 0</c> et <c>NUMBER = ''</c> dans CLCARD/CLFICHE,
///       puis sauvegarde. Le bon redevient « standalone » mais
///       reste dans sa table racine (état facture supprimé).
///     </description>
///   </item>
///   <item>
///     <description>
///       <b>Cancellation déclenchée par le caller</b> — se fait dans
///       un <see cref="DispatchInvoiceUndoRequest"/> séparé sur
///       <c>invoice.delete</c>. Cf. <see cref="CancelIfDeleteFails"/>
///       pour le retry automatique.
///     </description>
///   </item>
/// </list>
/// </summary>
public sealed record DispatchInvoiceUndoRequest
{
    /// <summary>
    /// Type de facture source : <c>"SaleInvoice"</c> ou <c>"PurchaseInvoice"</c>.
    /// </summary>
    public required string Kind { get; init; }

    /// <summary>
    /// LogicalRef de la facture en cours de breakdown. Sert uniquement à
    /// loguer les bons détachés (kind=dispatch.invoice.undo .details)
    /// en les rattachant à leur facture d'origine dans les logs.
    /// </summary>
    public required long InvoiceRef { get; init; }

    /// <summary>
    /// LogicalRef des bons à détacher. L'engine ouvre chaque bon en
    /// CLCARD/CLFICHE par leur LogicalRef et remet INVOICED=0 +
    /// NUMBER=''.
    /// <para>
    /// Le caller peut aussi passer "tous les bons pointant la
    /// facture X" — l'engine résout en interrogeant CL_STH /
    /// CL_STLINE avant détachement. C'est plus pratique au caller
    /// mais ajoute une requête côté engine.
    /// </para>
    /// </summary>
    public IReadOnlyList<long> DispatchRefs { get; init; } = Array.Empty<long>();

    /// <summary>
    /// Si <c>true</c> et que le détachement réussit, l'engine tentera
    /// immédiatement de cancel les bons détachés. Permet de fermer la
    /// boucle en un seul appel quand le caller n'a pas besoin de
    /// gérer la transition reloading.
    /// <para>
    /// Note : on cancel les bons APRÈS avoir détaché. Ainsi le caller
    /// peut décider s'il veut un cancel best-effort (continue même si
    /// le cancel échoue) ou un cancel hard (abort si KO).
    /// </para>
    /// </summary>
    public bool CancelIfDeleteFails { get; init; } = true;
}
