using System;
using System.Collections.Generic;

namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// Réponse de <c>dispatch.create</c>. Au moins <c>LogicalRef</c> et
/// <c>Number</c> sont renseignés en cas de succès — le caller peut
/// directement embarquer l'un ou l'autre dans un MutationOutcome.
/// </summary>
public sealed record DispatchCreateResult
{
    /// <summary>
    /// <c>true</c> si Logo a produit un <c>OLE_NUMBERPRODUCED &gt; 0</c>
    /// ET que toutes les lignes ont été push sans erreur SDK.
    /// </summary>
    public required bool Success { get; init; }

    /// <summary>
    /// LogicalRef assigné par Logo. Vide en cas d'échec.
    /// </summary>
    public long? LogicalRef { get; init; }

    /// <summary>
    /// Numéro attribué par Logo — soit celui fourni par le caller, soit
    /// généré depuis le compteur LOGO si <see cref="DispatchCreateRequest.Number"/>
    /// était vide. Toujours renseigné en cas de succès.
    /// </summary>
    public string? Number { get; init; }

    /// <summary>
    /// Code projet du header tel que Logo l'a stocké (CL_STH.PROJECTREF).
    /// Null si le document a été créé sans projet. Sert au caller pour
    /// vérifier le round-trip projet (header + lignes alignés). En mode LIVE,
    /// le DTO expose directement le code (engine déjà résolu via cache).
    /// </summary>
    public string? HeaderProject { get; init; }

    /// <summary>
    /// Vérifications effectuées après création. Typiquement :
    /// <list type="bullet">
    ///   <item>"Doc saved: LOGICALREF=12345, NUMBER='BL-2026-0001', OLE_NUMBERPRODUCED=1"</item>
    ///   <item>"Line push: ITEMREF=987, AMOUNT=5.0, PRICE=18.50"</item>
    ///   <item>"Line push: ... → SUCCESS"</item>
    ///   <item>"WARN: Line 2/3 rejected by Logo (Article not in allowed list)"</item>
    /// </list>
    /// Énumère chaque ligne pour permettre l'audit fin côté caller sans
    /// re-lire le doc en post-validation.
    /// </summary>
    public IReadOnlyList<string> Checks { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Message d'erreur fatal côté engine (SDK exception, timeout
    /// DataProvider.Save, etc.). Le SDK ne throw PAS, capture l'exception
    /// et la querit ici.
    /// </summary>
    public string? ErrorMessage { get; init; }
}
