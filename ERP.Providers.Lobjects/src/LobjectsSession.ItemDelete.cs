/*
 * Deletes an item card through LObjects data objects, optionally cascading to its price records
 * and variants, and supplies SQL lookups used by other item operations. DeleteItemAsync resolves
 * the card's logical ref by code, then under cascade gathers the price rows and variant refs by
 * SQL before anything is deleted, so those lists reflect the state before deletion. Data-object
 * work runs inside delegates submitted to _sta, while reads go through _logoSql, which
 * EnsureSqlHelper is called to prepare first. Variants are removed before or after the card
 * depending on ItemCascadeSql.DeleteVariantsFirst, and leftover variant assignments are then
 * counted and logged.
 */
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.Logging;
using ERP.Core;
using ERP.Core.Contracts;
using ERP.Core.Data;
using ERP.Core.Exceptions;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Data;
using ERP.Providers.Lobjects.Mapping;
using ERP.Providers.Lobjects.Worker;

namespace ERP.Providers.Lobjects;

internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    #region Kart silme

    /// <summary>
    /// Kartı siler. <paramref name="cascade"/> true iken önce fiyat kayıtları ve varyantlar
    /// toplanır, gerekirse varyantlar karttan önce silinir; kart LObjects veri nesnesiyle
    /// (Data.Read + Data.Delete + Data.Post) STA'da silinir, ardından kalan varyantlar ve
    /// fiyat kayıtları kaldırılır ve VRNTCHARASGN artığı raporlanır.
    /// </summary>
    public async Task<ErpResult> DeleteItemAsync(string code, bool cascade, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        EnsureSqlHelper();

        var existingRef = await LookupItemLogicalRefAsync(code, cancellationToken).ConfigureAwait(false);
        // A null ref means no row matched the code, so the method returns a failed ErpResult
        // instead of throwing.
        if (existingRef is null)
        {
            return ErpResult.Fail($"Item bulunamadi: code='{code}' firm={Firm.Number}");
        }
        // This single Int64 parameter @r is reused by the price, movement-count and
        // leftover-assignment queries.
        var refPrm = new[] { ErpSqlParameter.Of("@r", existingRef.Value, DbType.Int64) };

        // Each price entry pairs the data-object type to delete with its logical ref; the list
        // stays empty unless cascade is true.
        var prices = new List<(int DoType, long LogicalRef)>();
        var variants = new List<long>();
        // Records whether variants were deleted before the card, so that a later card-delete
        // failure can report the partial state.
        var variantsFirst = false;
        if (cascade)
        {
            // Only price rows with MTRLTYPE 0 and PTYPE 1 or 2 are collected for this card.
            var pricesCursor = _logoSql!.QueryAsync(
                $"SELECT LOGICALREF, PTYPE FROM {LobjectsTableNames.PrcList(Firm.Number)} " +
                "WHERE CARDREF = @r AND MTRLTYPE = 0 AND PTYPE IN (1, 2)",
                refPrm, commandTimeoutSeconds: 10, cancellationToken: cancellationToken).ConfigureAwait(false);
            await foreach (var priceRow in pricesCursor)
            {
                var ptype = Convert.ToInt32(priceRow["PTYPE"], CultureInfo.InvariantCulture);
                // PTYPE 2 maps to DoSalesPriceItem and any other value (here only 1) to
                // DoPurchPriceItem; e.g. a row with LOGICALREF 57 and PTYPE 1 becomes
                // (DoPurchPriceItem, 57).
                prices.Add((ptype == 2 ? DoSalesPriceItem : DoPurchPriceItem,
                    Convert.ToInt64(priceRow["LOGICALREF"], CultureInfo.InvariantCulture)));
            }
            variants.AddRange(await LookupVariantRefsAsync(existingRef.Value, cancellationToken)
                .ConfigureAwait(false));
            // The movement-count query is skipped when the item has no variants, and movements is
            // then 0.
            var movements = variants.Count == 0
                ? 0
                : await _logoSql!.ExecuteScalarAsync<int>(
                    ItemCascadeSql.MovementCount(Firm.Number), refPrm,
                    commandTimeoutSeconds: 30,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            // The assignment inside the condition stores the decision in variantsFirst;
            // ItemCascadeSql.DeleteVariantsFirst makes it from cascade, the variant count and the
            // movement count.
            if (variantsFirst = ItemCascadeSql.DeleteVariantsFirst(cascade, variants.Count, movements))
            {
                await DeleteVariantsAsync(code, existingRef.Value, variants, "kart-oncesi",
                    cancellationToken).ConfigureAwait(false);
            }
        }

        try
        {
            // Creating, reading, deleting, posting and releasing the data object all happen inside
            // this one submitted delegate, so the object never leaves the worker that made it.
            await _sta.Submit($"lobjects.item.delete[{code}]", () =>
            {
                object data = _unity.NewDataObject(DoMaterial);
                try
                {
                    bool readOk;
                    try
                    {
                        // A thrown error and a false return are reported separately; the false
                        // case adds the text from SafeGetLastError.
                        readOk = (bool)((dynamic)data).Read(existingRef.Value);
                    }
                    catch (Exception ex)
                    {
                        throw new ErpProviderException($"Data.Read(ref={existingRef}) hata: {ex.Message}", ex);
                    }
                    if (!readOk)
                    {
                        throw new ErpProviderException(
                            $"Data.Read basarisiz code='{code}' ref={existingRef}: {SafeGetLastError(_unity)}");
                    }
                    bool deleted;
                    try
                    {
                        // Delete follows the same pattern as Read: an exception is wrapped with
                        // its message, and a false result is reported with SafeGetLastError.
                        deleted = (bool)((dynamic)data).Delete();
                    }
                    catch (Exception ex)
                    {
                        throw new ErpProviderException($"Data.Delete hata: {ex.Message}", ex);
                    }
                    if (!deleted)
                    {
                        throw new ErpProviderException(
                            $"Data.Delete basarisiz code='{code}': {SafeGetLastError(_unity)}");
                    }
                    try
                    {
                        ((dynamic)data).Post();
                    }
                    catch
                    {
                        // Post hatası sessizce yok sayılır
                    }
                }
                finally
                {
                    // The finally releases the COM object whether Read, Delete or Post succeeded
                    // or threw, and any error from the release itself is ignored.
                    if (data != null && Marshal.IsComObject(data))
                    {
                        try
                        {
                            Marshal.FinalReleaseComObject(data);
                        }
                        catch
                        {
                        }
                    }
                }
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (ErpProviderException ex) when (variantsFirst)
        {
            // Only when variants were already deleted is the error wrapped, adding their count;
            // otherwise the ErpProviderException propagates unchanged.
            throw new ErpProviderException(
                $"{ex.Message} (varyantlar karttan once silinmisti: {variants.Count})", ex);
        }

        if (cascade)
        {
            // Variants are queried again after the card delete, which picks up every variant when
            // variantsFirst was false and any that survived the earlier pass when it was true.
            var remainingVariants = await LookupVariantRefsAsync(existingRef.Value, cancellationToken).ConfigureAwait(false);
            if (remainingVariants.Count > 0)
            {
                await DeleteVariantsAsync(code, existingRef.Value, remainingVariants, "kart-sonrasi",
                    cancellationToken).ConfigureAwait(false);
            }
            if (prices.Count > 0)
            {
                // All collected price records are deleted in one submission, each pair's type and
                // ref going to TryDeleteDataObject.
                await _sta.Submit($"lobjects.item.delete.cascade[{code}]", () =>
                {
                    foreach (var (kind, logicalRef) in prices)
                    {
                        TryDeleteDataObject(kind, logicalRef);
                    }
                    return 0;
                }, cancellationToken).ConfigureAwait(false);
            }

            // Counts variant-assignment rows still tied to the item ref; a count above 0 logs a
            // warning, otherwise an info line is written only if any variants existed before or
            // after the card delete.
            var orphanAssigns = await _logoSql!.ExecuteScalarAsync<int>(
                ItemCascadeSql.VariantAssignCount(Firm.Number), refPrm,
                commandTimeoutSeconds: 10,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            if (orphanAssigns > 0)
            {
                _logger.LogWarning(
                    "LOBJECTS item.delete code={Code} ref={Ref}: {Count} VRNTCHARASGN atamasi kaldi (LObjects kaldirmadi; varyantlar once={First}).",
                    code, existingRef, orphanAssigns, variantsFirst);
            }
            else if (variants.Count > 0 || remainingVariants.Count > 0)
            {
                _logger.LogInformation(
                    "LOBJECTS item.delete code={Code} ref={Ref}: VRNTCHARASGN artigi 0 (varyantlar once={First}).",
                    code, existingRef, variantsFirst);
            }
        }
        return ErpResult.Ok(ErpResultKind.Deleted);
    }

    /// <summary>
    /// Handles variant clean-up in one submission: for each ref, ClearVariantAssigns returns before
    /// and after counts plus an error, and the variant data object is deleted whatever that error
    /// is. The results are logged after Submit completes, one line per variant; asama labels the
    /// phase, such as kart-oncesi or kart-sonrasi.
    /// </summary>
    private async Task DeleteVariantsAsync(string code, long itemRef, IReadOnlyList<long> variantRefs,
        string asama, CancellationToken cancellationToken)
    {
        var cleared = await _sta.Submit($"lobjects.item.delete.variants[{code}]", () =>
        {
            var results = new List<(long Variant, int Before, int After, string? Error)>();
            foreach (var variantRef in variantRefs)
            {
                var (before, after, error) = ClearVariantAssigns(variantRef);
                results.Add((variantRef, before, after, error));
                TryDeleteDataObject(DoVariant, variantRef);
            }
            return results;
        }, cancellationToken).ConfigureAwait(false);

        foreach (var (variant, before, after, error) in cleared)
        {
            if (error is null)
            {
                _logger.LogInformation(
                    "LOBJECTS item.delete code={Code} ref={ItemRef} varyant={VariantRef} ({Asama}): VRNT_ASSIGNS bosaltildi {Before}→{After}, varyant silindi.",
                    code, itemRef, variant, asama, before, after);
            }
            else
            {
                _logger.LogWarning(
                    "LOBJECTS item.delete code={Code} ref={ItemRef} varyant={VariantRef} ({Asama}): VRNT_ASSIGNS bosaltilamadi ({Before}→{After}): {Error}",
                    code, itemRef, variant, asama, before, after, error);
            }
        }
    }

    /// <summary>
    /// Returns the logical refs of all variant rows whose ITEMREF equals the given item ref, or an
    /// empty list when there are none.
    /// </summary>
    private async Task<List<long>> LookupVariantRefsAsync(long itemRef, CancellationToken cancellationToken)
    {
        var result = new List<long>();
        var cursor = _logoSql!.QueryAsync(
            $"SELECT LOGICALREF FROM {LobjectsTableNames.Variant(Firm.Number)} WHERE ITEMREF = @r",
            new[] { ErpSqlParameter.Of("@r", itemRef, DbType.Int64) },
            commandTimeoutSeconds: 10,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        await foreach (var row in cursor)
        {
            result.Add(Convert.ToInt64(row["LOGICALREF"], CultureInfo.InvariantCulture));
        }
        return result;
    }

    #endregion

    #region lookup yardımcıları + mapping — Code/UnitCode/Unit/Character/Variant listeleri

    /// <summary>
    /// Returns the LOGICALREF of a card with this code, or null when none matches; TOP 1 without
    /// ORDER BY picks an unspecified row if a code repeats.
    /// </summary>
    private async Task<long?> LookupItemLogicalRefAsync(string code, CancellationToken cancellationToken)
    {
        var sql = $"SELECT TOP 1 LOGICALREF FROM {LobjectsTableNames.Items(Firm.Number)} WHERE CODE = @code";
        return await _logoSql!.ExecuteScalarAsync<long?>(
            sql,
            new[] { ErpSqlParameter.Of("@code", code, DbType.AnsiString) },
            commandTimeoutSeconds: 10,
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same lookup pattern as for items, applied to unit sets by code, returning null when none
    /// matches.
    /// </summary>
    private async Task<long?> LookupUnitSetRefByCodeAsync(string unitSetCode, CancellationToken cancellationToken)
    {
        var sql = $"SELECT TOP 1 LOGICALREF FROM {LobjectsTableNames.UnitSetF(Firm.Number)} WHERE CODE = @code";
        return await _logoSql!.ExecuteScalarAsync<long?>(
            sql,
            new[] { ErpSqlParameter.Of("@code", unitSetCode, DbType.AnsiString) },
            commandTimeoutSeconds: 10,
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a paged item query in which each set filter field adds one AND clause and one
    /// parameter, so filter strings reach SQL Server as parameters rather than text.
    /// </summary>
    private static (string Sql, IReadOnlyCollection<ErpSqlParameter> Params) BuildItemQuerySql(
        int firmNumber, ErpItemFilter filter, bool includeAuxilCode)
    {
        var clauses = new List<string>(4);
        var parameters = new List<ErpSqlParameter>(4);

        if (!string.IsNullOrWhiteSpace(filter.CodePrefix))
        {
            clauses.Add("ITM.CODE LIKE @codePrefix");
            // A CodePrefix of "AB" becomes the LIKE pattern "AB%".
            parameters.Add(ErpSqlParameter.Of("@codePrefix", filter.CodePrefix + "%", DbType.AnsiString));
        }
        if (!string.IsNullOrWhiteSpace(filter.NameContains))
        {
            clauses.Add("ITM.NAME LIKE @nameLike");
            // A NameContains of "vida" becomes "%vida%", matching the text anywhere in the name.
            parameters.Add(ErpSqlParameter.Of("@nameLike", "%" + filter.NameContains + "%", DbType.AnsiString));
        }
        if (filter.CardType is { } cardType)
        {
            clauses.Add("ITM.CARDTYPE = @cardType");
            parameters.Add(ErpSqlParameter.Of("@cardType", (int)cardType, DbType.Int32));
        }
        if (filter.Status is { } status)
        {
            clauses.Add("ITM.ACTIVE = @active");
            parameters.Add(ErpSqlParameter.Of("@active", (int)status, DbType.Int32));
        }

        // With no filters the WHERE part is empty and the query pages over all items.
        var where = clauses.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", clauses);
        // A Take of 0 or less falls back to 100, and a negative Skip becomes 0; e.g. Take 0 and
        // Skip -5 give OFFSET 0 ROWS FETCH NEXT 100 ROWS ONLY.
        var take = filter.Take > 0 ? filter.Take : 100;
        var skip = filter.Skip < 0 ? 0 : filter.Skip;
        // SQL Server requires ORDER BY for OFFSET/FETCH, and ordering by ITM.CODE keeps the pages
        // stable between calls.
        var sql =
            $"SELECT {LobjectsItemMapper.SqlSelectColumns(includeAuxilCode)} {LobjectsItemMapper.SqlFromClause(firmNumber)}{where} " +
            "ORDER BY ITM.CODE " +
            $"OFFSET {skip} ROWS FETCH NEXT {take} ROWS ONLY";
        return (sql, parameters);
    }

    /// <summary>
    /// Finds a line in a unit set: with no unitCode it takes the line flagged MAINUNIT = 1,
    /// otherwise the line whose CODE equals the trimmed unitCode; ORDER BY LINENR makes TOP 1 pick
    /// the lowest line number when several match.
    /// </summary>
    private async Task<long?> LookupMainUnitLineRefAsync(long unitSetRef, string? unitCode, CancellationToken ct)
    {
        var sql =
            $"SELECT TOP 1 LOGICALREF FROM {LobjectsTableNames.UnitSetL(Firm.Number)} WHERE UNITSETREF = @s " +
            (string.IsNullOrWhiteSpace(unitCode) ? "AND MAINUNIT = 1" : "AND CODE = @c") +
            " ORDER BY LINENR";
        var parameters = new List<ErpSqlParameter> { ErpSqlParameter.Of("@s", unitSetRef, DbType.Int64) };
        // @c is added only under the same condition that puts it in the SQL text, keeping the
        // clause and its parameters in step.
        if (!string.IsNullOrWhiteSpace(unitCode))
        {
            parameters.Add(ErpSqlParameter.Of("@c", unitCode.Trim(), DbType.AnsiString));
        }
        return await _logoSql!.ExecuteScalarAsync<long?>(sql, parameters, 10, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the CODE of the unit line with this logical ref, or null when no such line exists.
    /// </summary>
    private async Task<string?> LookupUnitCodeAsync(long unitLineRef, CancellationToken ct)
    {
        var sql = $"SELECT CODE FROM {LobjectsTableNames.UnitSetL(Firm.Number)} WHERE LOGICALREF = @r";
        return await _logoSql!.ExecuteScalarAsync<string?>(
            sql,
            new[] { ErpSqlParameter.Of("@r", unitLineRef, DbType.Int64) },
            commandTimeoutSeconds: 10,
            cancellationToken: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves a characteristic code and a value code to the characteristic's ref, the value's ref
    /// and the characteristic's COLNAME and COLTYPE, or returns null when no such pair exists.
    /// </summary>
    private async Task<(long CharRef, long CharValRef, string ColName, string ColType)?> LookupCharValueRefsAsync(
        string? charCode, string? value, CancellationToken ct)
    {
        var sql =
            $"SELECT TOP 1 CRC.LOGICALREF AS CHARREF, VAL.LOGICALREF AS CVALREF, CRC.COLNAME, CRC.COLTYPE " +
            $"FROM {LobjectsTableNames.SpecialChars(Firm.Number)} CRC " +
            $"INNER JOIN {LobjectsTableNames.SpecialCharsVals(Firm.Number)} VAL ON VAL.CHARREF = CRC.LOGICALREF " +
            "WHERE CRC.CODE = @code AND VAL.VALUECODE = @vc";
        var cursor = _logoSql!.QueryAsync(
            sql,
            new[]
            {
                ErpSqlParameter.Of("@code", charCode, DbType.AnsiString),
                ErpSqlParameter.Of("@vc", value, DbType.AnsiString),
            },
            commandTimeoutSeconds: 10,
            cancellationToken: ct).ConfigureAwait(false);

        // Only the first row is used; returning from inside await foreach ends the enumeration,
        // and null COLNAME or COLTYPE values become empty strings.
        await foreach (var row in cursor)
        {
            return (
                CharRef: Convert.ToInt64(row["CHARREF"], CultureInfo.InvariantCulture),
                CharValRef: Convert.ToInt64(row["CVALREF"], CultureInfo.InvariantCulture),
                ColName: Convert.ToString(row["COLNAME"], CultureInfo.InvariantCulture) ?? string.Empty,
                ColType: Convert.ToString(row["COLTYPE"], CultureInfo.InvariantCulture) ?? string.Empty);
        }
        return null;
    }

    #endregion
}
