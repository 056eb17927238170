/*
 * Creates or updates a stock/service card through a COM data object, then writes its barcodes,
 * sales and purchase prices and variants. An existing card is looked up in the integration log by
 * the provenance stable key, and that lookup decides between the update and insert paths. In
 * InsertOnly mode an existing card is returned early, and unit outcomes can cause the whole card
 * to be skipped. All COM work, including the follow-up writes that use the card's reference, runs
 * under _comLock.
 */
using System.Runtime.InteropServices;
using ERP.Core.Contracts;
using ERP.Core.Exceptions;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;
using Microsoft.Extensions.Logging;

namespace ERP.Providers.Lobjects;

internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    /// <summary>
    /// Returns the card reference, the kind of write, the collected skip notes and the stable key.
    /// </summary>
    public async Task<ErpWriteResult> UpsertItemAsync(
        ErpItem item, ErpSyncMode mode, ErpProvenance? provenance = null)
    {
        // Fails before any lookup or COM call once the session is disposed.
        if (_disposed) throw new ErpProviderException("Session kapatilmis.");

        // The item's own provenance takes precedence over the provenance parameter.
        ErpProvenance prov = LobjectsProvenance.Apply(
            item.Provenance ?? provenance, item.Code, _integrationCode);

        // The lookup is scoped to this integration code, and a hit means the card was written
        // before.
        long? existingRef = EntegrasyonLog.FindRefByStableKey(
            _logodb, LobjectsTables.Items, _integrationCode, prov.StableKey);

        bool isUpdate = existingRef is not null;
        // With InsertOnly, an existing card is left untouched and no COM call is made; the
        // existing reference comes back with a note.
        if (isUpdate && mode == ErpSyncMode.InsertOnly)
            return new ErpWriteResult(existingRef!.Value, ErpWriteKind.Upserted,
                [$"Stok/hizmet karti {existingRef.Value} zaten var; mod=InsertOnly oldugu icin atlandi"], prov.StableKey);

        // Birim farkı / bilinmeyen birim config ile "atla" dendiyse kart hic acilmaz.
        List<string> skipped = CollectUnitOutcomes(item, action: UnknownUnitAction.Skip);
        // A card skipped this way is never opened, and its result carries reference 0.
        if (ShouldSkipCard(skipped))
            return new ErpWriteResult(0, ErpWriteKind.Skipped,
                [$"Stok/hizmet karti atlandi (birim): {string.Join(" ", skipped)}"], prov.StableKey);

        // A null unit set reference means neither path assigns a unit set.
        long? unitSetRef = LobjectsRuleResolver.ResolveItemUnitSet(item, reference: _logodb);
        List<string> skipDetails = [];

        // The lock covers the card write and every dependent write, so other calls on this
        // session's shared _unity object wait.
        lock (_comLock)
        {
            dynamic dataObj = ((dynamic)_unity).NewDataObject(0);
            bool ok;
            long? createdRef;
            // Set to 0 when a main unit exists and to null otherwise; the barcode and price
            // writers receive this value.
            long? mainUnitLineRef = item.MainUnit is not null ? 0 : null;
            string? mainUnitCode = item.MainUnit;
            try
            {
                if (isUpdate)
                {
                    // Loads the existing card by its logical reference, so the mapped fields
                    // overwrite it before Post.
                    try { ok = (bool)dataObj.Read(existingRef!.Value); }
                    catch (Exception ex)
                    { throw new ErpProviderException($"Data.Read(ref={existingRef}) hata: {ex.Message}", ex); }
                    if (!ok)
                        throw new ErpProviderException(
                            $"Data.Read basarisiz ref={existingRef}: {SafeGetLastError(_unity)}");
                    LobjectsItemMapper.ApplyToLogo(dataObj, item, skipped);
                    if (unitSetRef is long set)
                        LobjectsItemMapper.ApplyUnitSet(dataObj, item.UnitSetCode, set);
                    try { ok = (bool)dataObj.Post(); }
                    catch (Exception ex) { throw new ErpProviderException($"Data.Update hata: {ex.Message}", ex); }
                    if (!ok)
                        throw new ErpProviderException(
                            $"Data.Update basarisiz code='{item.Code}': {ComCrudHelper.PostErrorDetail(dataObj, _unity)}");
                }
                else
                {
                    try { dataObj.New(); } catch { }
                    LobjectsItemMapper.ApplyToLogo(dataObj, item, skipped);
                    if (unitSetRef is long set)
                        LobjectsItemMapper.ApplyUnitSet(dataObj, item.UnitSetCode, set);
                    // Variant characteristics are applied only when inserting, and only if the
                    // session has any loaded.
                    if (_variantChars.Count > 0)
                        ApplyVariantCharacteristics(dataObj, _variantChars.Values, _charCodes, _charVals, skipped);
                    try { ok = (bool)dataObj.Post(); }
                    catch (Exception ex) { throw new ErpProviderException($"Data.Insert hata: {ex.Message}", ex); }
                    if (!ok)
                        throw new ErpProviderException(
                            $"Data.Insert basarisiz code='{item.Code}': {ComCrudHelper.PostErrorDetail(dataObj, _unity)}");
                }
                try { dataObj.Post(); } catch { /* best-effort */ }
                // On update the known reference is kept; on insert it is read from the posted
                // object and may be null.
                createdRef = existingRef ?? (long?)ComCrudHelper.TryReadLogicalRef(dataObj);
            }
            finally
            {
                // Releases the COM object even when a write throws.
                if (dataObj is not null && Marshal.IsComObject(dataObj))
                    try { Marshal.FinalReleaseComObject(dataObj); } catch { }
            }

            // A reference that could not be read becomes 0 for the dependent writes.
            long itemRef = createdRef ?? 0L;

            // Barkodlar
            WriteBarcodes(itemRef, item, mainUnitLineRef, skipped, skipDetails);
            if (item.SalesPrice is { } sp)
                WritePrice(itemRef, item.Code, sp, isSales: true, mainUnitLineRef,
                    mainUnitCode, skipped, skipDetails);
            if (item.PurchasePrice is { } pp)
                WritePrice(itemRef, item.Code, pp, isSales: false, mainUnitLineRef,
                    mainUnitCode, skipped, skipDetails);
            // A null variant list is treated as empty, and variants whose code is absent from
            // _variantChars are not written.
            foreach (ErpItemVariant variant in item.Variants ?? Array.Empty<ErpItemVariant>())
            {
                if (_variantChars.TryGetValue(variant.Code, out List<(long charRef, long charInd)>? triples))
                    WriteVariant(itemRef, item.Code, variant, triples,
                        _charCodes, _charVals, unitSetRef, skipped, skipDetails);
            }

            // The skipped list returned here is the same list that was passed to the mapper and
            // the writers.
            return new ErpWriteResult(itemRef, isUpdate ? ErpWriteKind.Updated : ErpWriteKind.Inserted,
                skipped, prov.StableKey);
        }
    }
}
