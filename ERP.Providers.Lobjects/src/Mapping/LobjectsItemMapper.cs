/*
 * Maps item cards between a LOGO-style relational backend and the ErpItem model in both
 * directions. For reading, SqlSelectColumns and SqlFromClause build a column list and a join of
 * the items table to the unit-set table. FromRow turns each resulting row into an ErpItem,
 * coercing DBNull, blank-padded text and mixed numeric types, and keeps raw backend keys in
 * Extensions. For writing, ApplyToLogo pushes an ErpItem onto a dynamic data object through
 * LobjectsDataAccess.SetShorthand, using TrySet for members a layout may lack. ApplyUnitSet writes
 * the unit-set link separately and falls back to ApplyUnitSetRef. BuildProvenance produces the
 * provenance that FromRow attaches to each item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ERP.Core.Contracts;
using ERP.Core.Models;
using ERP.Core.Models.Entities;

namespace ERP.Providers.Lobjects.Mapping;

internal static class LobjectsItemMapper
{
    /// <summary>
    /// The aliases here are the exact column names FromRow reads. When AUXIL_CODE is left out,
    /// AsString finds no such column and AuxilCode comes back null. UNITSETCODE reads from the US
    /// alias, so this list only works with the join from SqlFromClause. There is no trailing comma,
    /// so the FROM clause can follow directly after a separator.
    /// </summary>
    public static string SqlSelectColumns(bool includeAuxilCode = true)
    {
        string core =
            "ITM.LOGICALREF AS LOGICALREF, " +
            "ITM.CODE AS CODE, " +
            "ITM.NAME AS NAME, " +
            "ITM.NAME2 AS NAME2, " +
            (includeAuxilCode ? "ITM.AUXIL_CODE AS AUXIL_CODE, " : string.Empty) +
            "ITM.CARDTYPE AS CARDTYPE, " +
            "ITM.UNITSETREF AS UNITSETREF, " +
            "US.CODE AS UNITSETCODE, " +
            "ITM.VAT AS VAT, " +
            "ITM.ACTIVE AS ACTIVE, " +
            "ITM.SPECODE AS SPECODE, " +
            "ITM.CYPHCODE AS CYPHCODE";

        return core;
    }

    /// <summary>
    /// Both table names depend on firmNumber. The LEFT OUTER JOIN keeps items that have no matching
    /// unit set, and for those rows UNITSETCODE is null. The string starts with FROM and has no
    /// leading space, so the caller must put a separator between it and the column list.
    /// </summary>
    public static string SqlFromClause(int firmNumber)
    {
        return
            $"FROM {LobjectsTableNames.Items(firmNumber)} ITM " +
            $"LEFT OUTER JOIN {LobjectsTableNames.UnitSetF(firmNumber)} US " +
            "ON US.LOGICALREF = ITM.UNITSETREF";
    }

    public static ErpItem FromRow(ErpRow row, ErpProvenance provenance)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(provenance);

        // Only Code and Name fall back to an empty string when missing. All the other string
        // properties stay null.
        var code = AsString(row, "CODE") ?? string.Empty;
        var name = AsString(row, "NAME") ?? string.Empty;

        var item = new ErpItem
        {
            Code = code,
            Name = name,
            Name2 = AsString(row, "NAME2"),
            AuxilCode = AsString(row, "AUXIL_CODE"),
            CardType = ParseCardType(row),
            UnitSetCode = AsString(row, "UNITSETCODE"),
            VatRate = AsDecimal(row, "VAT"),
            Status = ParseStatus(row),
            SpecodeDefault = AsString(row, "SPECODE"),
            CyphCode = AsString(row, "CYPHCODE"),
            Provenance = provenance
        };

        // LOGICALREF is stored whenever it parses, including 0. It uses a provider-prefixed key so
        // it cannot clash with other providers' extensions.
        var logicalRef = AsLong(row, "LOGICALREF");
        if (logicalRef is not null)
        {
            item.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue
            {
                Name = "LOGICALREF",
                Kind = ErpFieldKind.Integer,
                Origin = ErpFieldOrigin.Backend,
                Value = logicalRef.Value
            };
        }

        var unitSetRef = AsLong(row, "UNITSETREF");
        // A UNITSETREF of 0 or less means no unit set is linked, so no extension is added for it.
        if (unitSetRef is not null && unitSetRef.Value > 0)
        {
            item.Extensions["LOBJECTS:UNITSETREF"] = new ErpFieldValue
            {
                Name = "UNITSETREF",
                Kind = ErpFieldKind.Reference,
                Origin = ErpFieldOrigin.Backend,
                Value = unitSetRef.Value,
                RefersTo = "UNITSETF"
            };
        }

        return item;
    }

    /// <summary>
    /// CapturedAt is read once here. A provenance built once and passed to FromRow for many rows
    /// gives them all the same capture time.
    /// </summary>
    public static ErpProvenance BuildProvenance(IErpCapabilities capabilities)
    {
        ArgumentNullException.ThrowIfNull(capabilities);

        return new ErpProvenance
        {
            ProviderName = capabilities.ProviderName,
            ProviderVersion = capabilities.ProviderVersion,
            BackendVersion = capabilities.BackendVersion,
            SchemaFingerprint = capabilities.SchemaFingerprint,
            CapturedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Applies an <see cref="ErpItem"/> projection onto a LOGO <c>Items</c> Data-linked COM object.
    /// Fields the layout does not expose are skipped (best-effort) and reported through
    /// <paramref name="skipped"/> when supplied.
    /// </summary>
    public static void ApplyToLogo(
        dynamic dataObj,
        ErpItem item,
        ICollection<string>? skipped = null)
    {
        ArgumentNullException.ThrowIfNull((object?)dataObj);
        ArgumentNullException.ThrowIfNull(item);

        // Code, Name, CardType and Active are always written, and they are not wrapped in a try,
        // so a failure there escapes to the caller. The optional fields are written only when
        // non-null, so a null leaves the object's current value unchanged rather than clearing it.
        LobjectsDataAccess.SetShorthand(dataObj, "Code", item.Code);
        LobjectsDataAccess.SetShorthand(dataObj, "Name", item.Name);
        if (item.Name2 is not null)
            LobjectsDataAccess.SetShorthand(dataObj, "Name2", item.Name2);
        if (item.AuxilCode is not null)
            LobjectsDataAccess.SetShorthand(dataObj, "AuxilCode", item.AuxilCode);
        // The card type is written as the integer value of the enum.
        LobjectsDataAccess.SetShorthand(dataObj, "CardType", (int)item.CardType);
        if (item.VatRate is { } vat)
            LobjectsDataAccess.SetShorthand(dataObj, "Vat", vat);
        // Any status other than Active, including Unknown-like values, is written as 1.
        LobjectsDataAccess.SetShorthand(dataObj, "Active", item.Status == ErpRecordStatus.Active ? 0 : 1);
        if (item.SpecodeDefault is not null)
            LobjectsDataAccess.SetShorthand(dataObj, "Specode", item.SpecodeDefault);
        if (item.CyphCode is not null)
            LobjectsDataAccess.SetShorthand(dataObj, "CyphCode", item.CyphCode);

        // --- Pricing -------------------------------------------------------------
        // Sales and return VAT rates are keyed by the fixed SELLVAT / RETURNVAT codes.
        if (item.SalesVatRate is { } salesVat)
        {
            // The decimal rate is passed as a double. If the layout has no SELLVAT member,
            // "SalesVatRate" is reported as skipped.
            TrySet(dataObj, skipped, nameof(ErpItem.SalesVatRate), (double)salesVat, "SELLVAT");
        }

        if (item.ReturnVatRate is { } returnVat)
        {
            TrySet(dataObj, skipped, nameof(ErpItem.ReturnVatRate), (double)returnVat, "RETURNVAT");
        }

        // --- Segments ------------------------------------------------------------
        TrySet(
            dataObj,
            skipped,
            nameof(ErpItem.GroupCode),
            item.GroupCode,
            "STGRPCODE");
        // Each segment code is written only when it is non-empty. Through TrySet, a null or ""
        // leaves the field as it is and is not reported as skipped.
        TrySet(
            dataObj,
            skipped,
            nameof(ErpItem.SpecialCode2),
            item.SpecialCode2,
            "SPECODE2");
        TrySet(
            dataObj,
            skipped,
            nameof(ErpItem.SpecialCode3),
            item.SpecialCode3,
            "SPECODE3");
        TrySet(
            dataObj,
            skipped,
            nameof(ErpItem.SpecialCode4),
            item.SpecialCode4,
            "SPECODE4");
        TrySet(
            dataObj,
            skipped,
            nameof(ErpItem.SpecialCode5),
            item.SpecialCode5,
            "SPECODE5");
        TrySet(
            dataObj,
            skipped,
            nameof(ErpItem.ProducerCode),
            item.ProducerCode,
            "PRODUCERCODE");
        TrySet(
            dataObj,
            skipped,
            nameof(ErpItem.GtipCode),
            item.GtipCode,
            "GTIPCODE");

        // --- Lot tracking & locations --------------------------------------------
        if (item.TrackType is { } trackType)
        {
            // The value is handed over in its own type. TrySet adds no conversion.
            TrySet(dataObj, skipped, nameof(ErpItem.TrackType), trackType, "TRACKTYPE");
        }

        if (item.LocationTracking is { } locationTracking)
        {
            // The boolean is written as 1 for true and 0 for false.
            TrySet(
                dataObj,
                skipped,
                nameof(ErpItem.LocationTracking),
                locationTracking ? 1 : 0,
                "LOCTRACKING");
        }

        // A null or empty Variants list writes nothing, so CanConfigure is only ever set to 1 here
        // and never reset to 0.
        if (item.Variants is { Count: > 0 })
        {
            // An item with variants needs the card-level configure switch.
            TrySet(dataObj, skipped, "CanConfigure", 1, "CANCONFIGURE");
        }
    }

    /// <summary>
    /// Sets <paramref name="value"/> through the first member in <paramref name="candidates"/>
    /// the layout accepts. Null or empty values are ignored; when no candidate is accepted the
    /// canonical <paramref name="field"/> name is added to <paramref name="skipped"/>.
    /// </summary>
    internal static void TrySet(
        dynamic dataObj,
        ICollection<string>? skipped,
        string field,
        object? value,
        params string[] candidates)
    {
        // Only null and "" are ignored. A whitespace-only string is still written. Ignored values
        // are not reported in skipped either.
        if (value is null || (value is string s && string.IsNullOrEmpty(s)))
            return;

        // Candidates are tried in order, and any exception counts as a rejection. For example, if
        // GroupCode is "A1" and the layout has no STGRPCODE, the single candidate fails and
        // "GroupCode" is added to skipped.
        foreach (var member in candidates)
        {
            try
            {
                LobjectsDataAccess.SetShorthand(dataObj, member, value);
                return;
            }
            catch
            {
                // Member not present on this layout; try the next candidate.
            }
        }

        // With a null collection, the skip is simply not reported.
        skipped?.Add(field);
    }

    /// <summary>
    /// Builds a price code from the item code plus a "-S" (sales) or "-A" (purchase) suffix,
    /// trimming the item code so the result never exceeds 25 characters.
    /// </summary>
    public static string PriceCode(string itemCode, bool sales)
    {
        // For example, a 30-character code with sales set keeps its first 23 characters plus "-S",
        // giving 25. "ABC" with sales false becomes "ABC-A".
        var suffix = sales ? "-S" : "-A";
        var maxBase = 25 - suffix.Length;
        return (itemCode.Length > maxBase ? itemCode[..maxBase] : itemCode) + suffix;
    }

    public static void ApplyUnitSetRef(dynamic dataObj, long unitSetRef)
    {
        ArgumentNullException.ThrowIfNull((object?)dataObj);
        // A ref below 1 throws ArgumentOutOfRangeException, because 0 means no unit set is linked.
        ArgumentOutOfRangeException.ThrowIfLessThan(unitSetRef, 1L);

        LobjectsDataAccess.SetShorthand(dataObj, "UnitsetRef", unitSetRef);
    }

    /// <summary>
    /// Applies the unit-set link: the <c>UNITSET_CODE</c> code string plus the
    /// <c>UNITSETREF</c> key. The code is set first (silently skipped on a layout without
    /// the field) so the key assignment is the last word.
    /// </summary>
    public static void ApplyUnitSet(dynamic dataObj, string? unitSetCode, long unitSetRef)
    {
        ArgumentNullException.ThrowIfNull((object?)dataObj);
        ArgumentOutOfRangeException.ThrowIfLessThan(unitSetRef, 1L);

        if (!string.IsNullOrWhiteSpace(unitSetCode))
        {
            try
            {
                // The code is trimmed before writing. Any failure, such as a missing field, is
                // ignored.
                dataObj.DataFields.FieldByName("UNITSET_CODE").Value = unitSetCode!.Trim();
            }
            catch
            {
            }
        }

        try
        {
            // The checked cast throws OverflowException for a ref above int.MaxValue. The catch
            // absorbs that too, so such refs go on to ApplyUnitSetRef, which passes the full long.
            dataObj.DataFields.FieldByName("UNITSETREF").Value = checked((int)unitSetRef);
            return;
        }
        catch
        {
            // Layout lacks the UNITSETREF field; fall through to the shorthand.
        }

        ApplyUnitSetRef(dataObj, unitSetRef);
    }

    // --- value coercion ------------------------------------------------------
    // Scalar fields may come back as DBNull, so every accessor checks for it explicitly.

    private static string? AsString(ErpRow row, string col)
    {
        // A missing column, null and DBNull all give null.
        if (!row.TryGetValue(col, out var v) || v is null or DBNull)
            return null;

        // Non-string values are formatted with the invariant culture, so 1.5 becomes "1.5"
        // whatever the thread culture is. An empty result is treated as absent.
        var s = v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
        if (string.IsNullOrEmpty(s))
            return null;

        // LOGO pads fixed-width CHAR columns with trailing blanks.
        return s.TrimEnd();
    }

    private static long? AsLong(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var v) || v is null or DBNull)
            return null;

        // Decimal and double values are cast, which truncates toward zero, so 3.9 becomes 3. Any
        // other type is parsed from its invariant string, and a string that does not parse gives
        // null.
        return v switch
        {
            long l => l,
            int i => i,
            short sh => sh,
            byte b => b,
            decimal d => (long)d,
            double db => (long)db,
            _ => long.TryParse(
                Convert.ToString(v, CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var parsed) ? parsed : null
        };
    }

    private static decimal? AsDecimal(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var v) || v is null or DBNull)
            return null;

        // Integer types widen exactly. Other values are parsed with NumberStyles.Number, which
        // allows thousands separators, so "1,234.5" gives 1234.5 and "abc" gives null.
        return v switch
        {
            decimal d => d,
            double db => (decimal)db,
            float f => (decimal)f,
            long l => l,
            int i => i,
            short sh => sh,
            byte b => b,
            _ => decimal.TryParse(
                Convert.ToString(v, CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var parsed) ? parsed : null
        };
    }

    private static ErpItemCardType ParseCardType(ErpRow row)
    {
        // Only the codes 1 to 5 map to a named card type. A null, 0 or any other value maps to
        // Unknown.
        var ct = AsLong(row, "CARDTYPE");
        if (ct is null)
            return ErpItemCardType.Unknown;

        return ct.Value switch
        {
            1 => ErpItemCardType.Goods,
            2 => ErpItemCardType.Service,
            3 => ErpItemCardType.Fixture,
            4 => ErpItemCardType.Expense,
            5 => ErpItemCardType.Promotion,
            _ => ErpItemCardType.Unknown
        };
    }

    // ACTIVE: 0 = active, anything else = passive.
    private static ErpRecordStatus ParseStatus(ErpRow row)
    {
        var active = AsLong(row, "ACTIVE");
        // A missing or unparsable ACTIVE is treated as passive, since null never equals 0.
        return active == 0 ? ErpRecordStatus.Active : ErpRecordStatus.Passive;
    }
}
