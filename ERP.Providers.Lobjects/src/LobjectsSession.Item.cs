/*
 * Creates or updates an item card and then its barcodes, prices and variants, returning the item
 * with provenance and skip notes attached. Every SQL lookup that feeds the write runs first: the
 * existing reference, the unit set, the main unit and the variant characteristic references. The
 * card itself is written in one delegate on the STA worker, and the sub-objects in a second one
 * once the card's reference is known. The skipped and skipDetails lists are shared with the mapper
 * and WriteItemSubObjects, which can add to them, and end up as result extensions.
 */
using Microsoft.Data.SqlClient;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;

namespace ERP.Providers.Lobjects;

internal sealed partial class LobjectsSession
{
    public async Task<ErpResult<ErpItem>> UpsertItemAsync(ErpItem item, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(item);
        ArgumentException.ThrowIfNullOrWhiteSpace(item.Code);
        EnsureSqlHelper();

        // A non-null reference means the card exists; it chooses between ReadForUpdate and
        // NewSafely and sets the result kind.
        var existingRef = await LookupItemLogicalRefAsync(item.Code, cancellationToken).ConfigureAwait(false);
        // UnitSetCode varsa birim setinin LOGICALREF'i Logo'dan bulunur.
        long? unitSetRef = null;
        if (!string.IsNullOrWhiteSpace(item.UnitSetCode))
        {
            unitSetRef = await LookupUnitSetRefByCodeAsync(item.UnitSetCode, cancellationToken).ConfigureAwait(false);
            if (unitSetRef is null)
            {
                // An unknown unit set code stops the upsert before anything is written to Logo.
                return ErpResult<ErpItem>.Fail($"UnitSetCode '{item.UnitSetCode}' bulunamadi (firm={Firm.Number}).");
            }
        }
        var provenance = LobjectsItemMapper.BuildProvenance(_capabilities);
        // Taken before the write, so a card created by this call still reports Created.
        var isUpdate = existingRef is not null;

        var skipped = new List<string>();
        var skipDetails = new List<string>();

        // Ana birim satiri ve birim kodu onceden cozulur.
        long? mainUnitLineRef = unitSetRef is { } us
            ? await LookupMainUnitLineRefAsync(us, item.MainUnitCode, cancellationToken).ConfigureAwait(false)
            : null;
        var mainUnitCode = mainUnitLineRef is { } lref ? await LookupUnitCodeAsync(lref, cancellationToken).ConfigureAwait(false) : null;

        // Varyant ozellik/deger referanslari onceden cozulur; Logo firmasinda tanimli olmayan
        // varyant atlanir ve skipDetails'e eklenir, geri kalan varyantlar yazilir.
        var variantChars = new Dictionary<string, List<(long CharRef, long ValueRef)>>(StringComparer.Ordinal);
        // Keyed by reference across all variants, so a characteristic or value shared by several
        // variants is stored once.
        var charCodes = new Dictionary<long, string>();
        var charVals = new Dictionary<long, string>();
        foreach (var variant in item.Variants ?? Array.Empty<ErpItemVariant>())
        {
            var rows = new List<(long CharRef, long ValueRef)>();
            foreach (var ch in variant.Characteristics)
            {
                var resolved = await ResolveCharValueAsync(ch.CharCode, ch.Value, cancellationToken).ConfigureAwait(false);
                // An unresolved characteristic adds no row, which makes the count check below
                // reject the whole variant.
                if (resolved is not { } pair) continue;
                rows.Add((pair.CharCodeRef, pair.CharValueRef));
                charCodes[pair.CharCodeRef] = pair.CharCode;
                charVals[pair.CharValueRef] = pair.ValueCode;
            }
            // Sadece TUM ozellikler cozulebildiyse varyant yazilir.
            if (rows.Count == variant.Characteristics.Count && rows.Count > 0)
            {
                // For example, three characteristics with one unresolved give two rows, not three,
                // so the variant is skipped; a variant with no characteristics is skipped too. A
                // repeated variant code overwrites the earlier entry.
                variantChars[variant.Code] = rows;
            }
            else
            {
                skipped.Add($"Variants:{variant.Code}");
                skipDetails.Add($"Variants:{variant.Code}: ozellik/deger Logo firmasinda tanimli degil ({string.Join(", ", variant.Characteristics.Select(c => $"{c.CharCode}={c.Value}"))})");
            }
        }

        // Write on STA owner thread; ref bos kalirsa kod ile SQL'den sorulur.
        var itemRef = await _sta.Submit($"lobjects.item.upsert[{item.Code}]", () =>
        {
            // The card is written inside the worker-thread delegate, so every touch of the COM data
            // object stays on that one thread.
            dynamic dataObj = _unity.NewDataObject(DoMaterial);
            try
            {
                // An existing card is loaded by its reference before mapping; otherwise a new
                // record is started.
                if (existingRef is { } er) ComCrudHelper.ReadForUpdate(_unity, dataObj, er, $"item code='{item.Code}'");
                else ComCrudHelper.NewSafely(dataObj);
                // The mapper receives skipped and may append the names of fields it could not set.
                LobjectsItemMapper.ApplyToLogo(dataObj, item, skipped);
                // The unit set is applied after the general mapping, using the reference resolved
                // earlier.
                if (unitSetRef is long set) LobjectsItemMapper.ApplyUnitSet(dataObj, item.UnitSetCode, set);
                ComCrudHelper.InsertOrUpdateThenPost(_unity, dataObj, existingRef is not null, $"item code='{item.Code}'");
            }
            finally { ComCrudHelper.ReleaseSilently(dataObj); }
            // This is null for a new card, so the ?? below asks SQL for the reference by code
            // after the post.
            return existingRef;
        }, cancellationToken).ConfigureAwait(false)
            ?? await LookupItemLogicalRefAsync(item.Code, cancellationToken).ConfigureAwait(false);

        // Kalan alanlar (barkodlar, fiyatlar, varyantlar) ayri adimda yazilir.
        bool hasSubs = item.Barcodes?.Count > 0 || item.SalesPrice is not null || item.PurchasePrice is not null
            || (item.Variants?.Count ?? 0) > 0;
        // Sub-objects need the card's reference, and the second STA trip is skipped when there is
        // nothing to write.
        if (itemRef is { } ir && hasSubs)
        {
            await _sta.Submit($"lobjects.item.subobjects[{item.Code}]", () =>
            {
                // The variant dictionaries were filled before the card write, so no lookups run
                // inside this delegate.
                WriteItemSubObjects(ir, item, charCodes, charVals, variantChars, skipped, skipDetails);
            }, cancellationToken).ConfigureAwait(false);
        }
        else if (hasSubs)
        {
            // The card was posted, but without a reference its sub-objects are left out and the
            // result is still Ok.
            skipped.Add("SubObjects:NoLogicalRef");
            skipDetails.Add($"SubObjects:NoLogicalRef: kart '{item.Code}' Post edildi ama LOGICALREF ne veri nesnesinden ne SQL'den okunabildi");
        }

        var result = item with { Provenance = provenance };
        // Skipped names are joined with commas and the details with " | ".
        if (skipped.Count > 0) result.Extensions["LOBJECTS:SKIPPED"] = new ErpFieldValue { Name = "SKIPPED", Kind = ErpFieldKind.Text, Origin = ErpFieldOrigin.Provider, Value = string.Join(",", skipped) };
        if (skipDetails.Count > 0) result.Extensions["LOBJECTS:SKIPPED_DETAIL"] = new ErpFieldValue { Name = "SKIPPED_DETAIL", Kind = ErpFieldKind.Text, Origin = ErpFieldOrigin.Provider, Value = string.Join(" | ", skipDetails) };
        if (itemRef is { } logicalRef) result.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue { Name = "LOGICALREF", Kind = ErpFieldKind.Reference, Origin = ErpFieldOrigin.Provider, Value = logicalRef };
        // Skipped parts do not turn the result into a failure; only the kind reflects whether the
        // card existed before.
        return ErpResult<ErpItem>.Ok(result, isUpdate ? ErpResultKind.Updated : ErpResultKind.Created);
    }
}
