namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// Supprimer un bon de livraison (Sale Dispatch) ou un bon de réception
/// (Purchase Dispatch / Service Note purchase) dans LOGO.
/// Côté engine : ouvre CLCARD (BL client) ou CLFICHE (BL fournisseur) par
/// <see cref="LogicalRef"/>, appelle <c>DataProvider.Delete()</c>, et
/// confirme via <c>OLE_NUMBERDELETED</c> que la suppression a bien eu lieu.
/// <para>
/// Cas d'usage variés, mais le plus structurant pour le harness est
/// <b>cleanup des bons orphelins</b> après un batch <c>invoice.send</c>
/// qui a planté (ex. <c>App_Info.SaveTransaction</c>) : l'engine LOGO
/// jette l'exception uniquement à la fin, les lignes ne tiennent pas
/// et la facture n'apparaît pas avec ses lignes côté Logo. Les dispatches
/// du batch VAR-02, eux, sont committed → Chantier les marque delivered
/// → boucle catastrophique chaque poll jusqu'à ce qu'un humain nettoie.
/// Ce contrat permet au harness de cleaner en autonomie.
/// </para>
/// <para>
/// <b>Side-effects Logo</b> : la table SLSTATEMENT peut contenir une
/// référence orpheline vers LOGICALREF=X qui logue "Référence non trouvée"
/// au prochain accès. Inoffensif (journal uniquement). Le caller doit
/// <b>ne jamais</b> réutiliser le LogicalRef d'un dispatch supprimé
/// comme preuve de succès — c'était déjà le cas pour les dispatches
/// non-rolled-back (l'engine LOGO retourne un LogicalRef, jamais
/// confirmé côté Chantier).
/// </para>
/// </summary>
public sealed record DispatchDeleteRequest
{
    /// <summary>
    /// <c>DispatchKinds.SaleDispatch</c> (CLCARD) ou
    /// <c>DispatchKinds.PurchaseDispatch</c> (CLFICHE).
    /// </summary>
    public required string Kind { get; init; }

    /// <summary>
    /// LogicalRef natif du BL à supprimer. Obligatoire — c'est bien le
    /// canal SDK qui identifie le doc, jamais le NUMBER (qui peut être
    /// dupliqué entre CLCARD et CLFICHE et entre tenants).
    /// </summary>
    public required long LogicalRef { get; init; }
}
