using System;
using System.Collections.Generic;

namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// Créer un bon de livraison (Sale Dispatch) ou un bon de réception
/// (Purchase Dispatch / Service Note purchase) dans LOGO.
/// Côté engine : ouvre CLCARD (BL client) ou CLFICHE (BL fournisseur),
/// alimente CL_STH + CL_STLINE via le StBusinessObject correspondant,
/// sauvegarde via le DataProvider.
/// <para>
/// Pas de transaction niveau DB exposée par le SDK LOGO : si l'engine
/// tombe au milieu, un document partiellement créé peut traîner avec
/// des lignes manquantes. Le caller doit vérifier au retour :
/// <c>numberProduced &gt; 0</c> ET le compte attendu de
/// <see cref="DispatchCreateResult.Checks"/>.
/// </para>
/// </summary>
public sealed record DispatchCreateRequest
{
    /// <summary>
    /// Type de bon : <c>"SaleDispatch"</c> ou <c>"PurchaseDispatch"</c>.
    /// </summary>
    public required string Kind { get; init; }

    /// <summary>
    /// Numéro du document. Vide → Logo le génère à partir du compteur
    /// associé au EmriTip / FicheTip.
    /// </summary>
    public string? Number { get; init; }

    /// <summary>
    /// <see cref="DateOnly"/> du bon (date de mouvement). Vide → date du jour.
    /// </summary>
    public DateOnly? Date { get; init; }

    /// <summary>
    /// ARPCODE du tiers : client pour les BL clients, fournisseur pour les BL
    /// fournisseurs. Selon Logo, le ARPCODE pilote la coloration des comptes
    /// (520/530) — voir feedback strategie compte courant.
    /// </summary>
    public required string ArpCode { get; init; }

    /// <summary>
    /// TRCODE optionnel. Vide → défaut Logo (8 pour SaleDispatch, ...).
    /// Permet de cibler un type de document spécifique (TRCODE précis
    /// dans le référentiel LOGO du tenant).
    /// </summary>
    public int? TrCode { get; init; }

    /// <summary>
    /// Numéro du document source externe (facture fournisseur, bon papier).
    /// Stocké dans CL_STH.CARDDOCNO.
    /// </summary>
    public string? DocumentNumber { get; init; }

    /// <summary>
    /// Description interne (CL_STH.DESCRIPTION, max 48 chars).
    /// </summary>
    public string? Note { get; init; }

    /// <summary>
    /// Code projet (CL_STH.PROJECTREF) — clé technique stable que Logo
    /// utilise pour rattacher le document à un projet. Pour la lecture
    /// (DispatchSearchHandler, DispatchGetHandler…), l'engine n'expose pas
    /// le LogicalRef du projet en clair mais le code que le tenant a défini.
    /// </summary>
    public string? ProjectCode { get; init; }

    /// <summary>
    /// Lignes du document. Au moins 1 obligatoire pour valider.
    /// </summary>
    public required IReadOnlyList<DispatchLineRequest> Lines { get; init; }
}

/// <summary>
/// Une ligne du bon de livraison / réception.
/// </summary>
public sealed record DispatchLineRequest
{
    /// <summary>
    /// Code of the item the line moves. Required by the compiler for every object initializer, but
    /// an empty string still passes; only the engine decides whether the code exists.
    /// </summary>
    public required string ItemCode { get; init; }
    /// <summary>
    /// Quantity carried as decimal so fractional amounts survive the JSON round-trip without binary
    /// rounding. Nothing here rejects zero or negative values; whether a negative line is accepted
    /// or read as a return is left to the engine.
    /// </summary>
    public required decimal Quantity { get; init; }

    /// <summary>
    /// Prix unitaire. Si vide → défaut Logo (peut être résolu via la fiche article).
    /// </summary>
    public decimal? Price { get; init; }

    /// <summary>
    /// Override du taux TVA (sinon depuis CL_ITEMS.VATRATE).
    /// </summary>
    public decimal? VatRate { get; init; }

    /// <summary>
    /// Code unité de mesure LOGO. Pour Chantier, tous les matériaux passent
    /// systématiquement en "ACH" (achat). Le caller doit toujours le fournir
    /// pour éviter une erreur Logo "UOM not allowed for this operation".
    /// </summary>
    public string? UnitCode { get; init; }

    /// <summary>
    /// Code projet au niveau ligne (CL_STLINE.PROJECTREF). Surcharge le
    /// code projet du header si besoin. Identique au format de
    /// <see cref="DispatchCreateRequest.ProjectCode"/>.
    /// </summary>
    public string? ProjectCode { get; init; }
}
