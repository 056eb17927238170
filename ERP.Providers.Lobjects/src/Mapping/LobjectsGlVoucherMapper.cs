using System.Globalization;
using ERP.Core.Contracts;
using ERP.Core.Models;
using ERP.Core.Models.Entities;

namespace ERP.Providers.Lobjects.Mapping;

/// <summary>
/// Pure-function mapper between LOGO EMFICHE / EMFLINE rows and ERP
/// <see cref="ErpGlVoucher"/> / <see cref="ErpGlVoucherLine"/>. No DB calls,
/// no IO, no mutation of caller state beyond the dictionaries handed in.
/// </summary>
/// <remarks>
/// TIME / TOTALDEBIT / TOTALCREDIT are SELECTed by <see cref="HeaderSelectColumns"/>
/// but never written back. Templates whose physical EMFICHE carries the column
/// SELECT it directly; templates whose column is absent get NULL via the
/// introspection-driven SELECT builder.
/// </remarks>
internal static class LobjectsGlVoucherMapper
{
    /// <summary>
    /// Candidate physical column names for the per-version EMFICHE / EMFLINE
    /// columns that the introspection layer detects at runtime.
    /// The SELECT builder picks the first name the live schema reports and
    /// emits <c>NULL AS &lt;canonical&gt;</c> when none of them is present.
    /// </summary>
    public static readonly string[] HeaderTimeCandidates = ["FTIME", "TIME"];
    /// <summary>
    /// Order matters, because the first name the live schema reports wins.
    /// </summary>
    public static readonly string[] TotalDebitCandidates = ["TOTALDEBIT", "TOTALACTIVE"];
    public static readonly string[] TotalCreditCandidates = ["TOTALCREDIT", "TOTALPASSIVE"];
    public static readonly string[] LineFicheRefCandidates = ["FICHEREF", "ACCFICHEREF"];

    // ----- SELECT projections (mapper-side single source of truth) -----

    public static string HeaderSelectColumns(string? timeColumn = null, string? totalDebitColumn = null, string? totalCreditColumn = null) =>
        "F.LOGICALREF AS LOGICALREF, F.FICHENO AS FICHENO, F.DOCODE AS DOCODE, F.DATE_ AS DATE_, "
        + SqlProjection.ColumnOrNull("F", timeColumn, "FTIME", "INT") + ", F.TRCODE AS TRCODE, F.JOURNALNO AS JOURNALNO, "
        + SqlProjection.ColumnOrNull("F", totalDebitColumn, "TOTALDEBIT", "FLOAT") + ", "
        + SqlProjection.ColumnOrNull("F", totalCreditColumn, "TOTALCREDIT", "FLOAT") + ", F.CANCELLED AS CANCELLED, F.GENEXP1 AS GENEXP1";

    /// <summary>
    /// The alias F must match the F. prefix used throughout HeaderSelectColumns.
    /// </summary>
    public static string HeaderFromClause(int firmNumber, int periodNumber) =>
        $"FROM {LobjectsTableNames.EmFiche(firmNumber, periodNumber)} F";

    /// <summary>
    /// The alias L, and ACC and CTR, must match the ones in LineFromClause.
    /// </summary>
    public static string LineSelectColumns(string? ficheRefColumn = null) =>
        "L.LOGICALREF AS LOGICALREF, " + SqlProjection.ColumnOrNull("L", ficheRefColumn, "FICHEREF", "INT") + ", "
        + "L.LINENO_ AS LINENO_, L.ACCOUNTREF AS ACCOUNTREF, ACC.CODE AS ACCOUNTCODE, L.CENTERREF AS CENTERREF, "
        + "CTR.CODE AS CENTERCODE, L.DEBIT AS DEBIT, L.CREDIT AS CREDIT, L.LINEEXP AS LINEEXP, L.TRCURR AS TRCURR, "
        + "L.REPORTRATE AS REPORTRATE";

    /// <summary>
    /// The LEFT joins keep lines whose account or center ref has no match. Their codes then come
    /// back null, and AccountCode becomes empty in FromLineRow.
    /// </summary>
    public static string LineFromClause(int firmNumber, int periodNumber) =>
        $"FROM {LobjectsTableNames.EmFLine(firmNumber, periodNumber)} L "
        + $"LEFT OUTER JOIN {LobjectsTableNames.EMuhAcc(firmNumber)} ACC "
        + "ON ACC.LOGICALREF = L.ACCOUNTREF "
        + "LEFT OUTER JOIN " + LobjectsTableNames.EmCenter(firmNumber) + " CTR "
        + "ON CTR.LOGICALREF = L.CENTERREF";

    // ----- LOGO -> ERP (Read path) -----

    public static ErpGlVoucher FromHeaderRow(ErpRow row, IReadOnlyList<ErpGlVoucherLine> lines, ErpProvenance provenance)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(provenance);

        // Missing values fall back to an empty Number, DateOnly's default date, zero totals and
        // not cancelled. FTIME is selected but not mapped.
        var voucher = new ErpGlVoucher
        {
            Number = AsString(row, "FICHENO") ?? string.Empty,
            DocumentNumber = AsString(row, "DOCODE"),
            Date = AsDateOnly(row, "DATE_") ?? default,
            Type = ParseType(row),
            Description = AsString(row, "GENEXP1"),
            TotalDebit = AsDecimal(row, "TOTALDEBIT") ?? 0m,
            TotalCredit = AsDecimal(row, "TOTALCREDIT") ?? 0m,
            IsCancelled = (AsLong(row, "CANCELLED") ?? 0L) != 0L,
            Lines = lines,
            Provenance = provenance,
        };

        if (AsLong(row, "LOGICALREF") is { } logicalRef)
        {
            voucher.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue
            {
                Name = "LOGICALREF",
                Kind = ErpFieldKind.Integer,
                Origin = ErpFieldOrigin.Native,
                Value = logicalRef,
            };
        }

        if (AsLong(row, "JOURNALNO") is { } journalNo)
        {
            voucher.Extensions["LOBJECTS:JOURNALNO"] = new ErpFieldValue
            {
                Name = "JOURNALNO",
                Kind = ErpFieldKind.Integer,
                Origin = ErpFieldOrigin.Native,
                Value = journalNo,
            };
        }

        return voucher;
    }

    public static ErpGlVoucherLine FromLineRow(ErpRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        var line = new ErpGlVoucherLine
        {
            LineNumber = (int)(AsLong(row, "LINENO_") ?? 0L),
            AccountCode = AsString(row, "ACCOUNTCODE") ?? string.Empty,
            CostCenterCode = AsString(row, "CENTERCODE"),
            Debit = AsDecimal(row, "DEBIT") ?? 0m,
            Credit = AsDecimal(row, "CREDIT") ?? 0m,
            Description = AsString(row, "LINEEXP"),
            CurrencyCode = AsString(row, "TRCURR"),
            ExchangeRate = AsDecimal(row, "REPORTRATE"),
        };

        if (AsLong(row, "LOGICALREF") is { } lineRef)
        {
            line.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue
            {
                Name = "LOGICALREF",
                Kind = ErpFieldKind.Integer,
                Origin = ErpFieldOrigin.Native,
                Value = lineRef,
            };
        }

        // An account or center ref of 0 or below counts as no link and adds no extension.
        // LOGICALREF, by contrast, is stored whatever its value.
        if (AsLong(row, "ACCOUNTREF") is { } accountRef && accountRef > 0L)
        {
            line.Extensions["LOBJECTS:ACCOUNTREF"] = new ErpFieldValue
            {
                Name = "ACCOUNTREF",
                Kind = ErpFieldKind.LookupId,
                Origin = ErpFieldOrigin.Native,
                Value = accountRef,
                RefersTo = "EMUHACC",
            };
        }

        if (AsLong(row, "CENTERREF") is { } centerRef && centerRef > 0L)
        {
            line.Extensions["LOBJECTS:CENTERREF"] = new ErpFieldValue
            {
                Name = "CENTERREF",
                Kind = ErpFieldKind.LookupId,
                Origin = ErpFieldOrigin.Native,
                Value = centerRef,
                RefersTo = "EMCENTER",
            };
        }

        return line;
    }

    public static ErpProvenance BuildProvenance(IErpCapabilities capabilities)
    {
        ArgumentNullException.ThrowIfNull(capabilities);
        // CapturedAt is taken at call time in UTC, so two calls never share a guaranteed stamp.
        return new ErpProvenance
        {
            ProviderName = capabilities.ProviderName,
            ProviderVersion = capabilities.ProviderVersion,
            BackendVersion = capabilities.BackendVersion,
            SchemaFingerprint = capabilities.SchemaFingerprint,
            CapturedAt = DateTimeOffset.UtcNow,
        };
    }

    // ----- ERP -> LOGO (Write path) -----

    /// <summary>
    /// Write the header-level fields of <paramref name="voucher"/> into the
    /// DialogEx accounting-voucher dataObj. Sets <c>NUMBER</c>, <c>DOC_NUMBER</c>
    /// (when present), <c>DATE</c>, <c>TYPE</c>, <c>NOTES1</c> (when present)
    /// plus <c>LINEBASEDDOCDET=1</c> on a best-effort basis.
    /// <para>
    /// <c>TIME</c> / <c>TOTALDEBIT</c> / <c>TOTALCREDIT</c> are not written.
    /// </para>
    /// </summary>
    public static void ApplyHeaderToLogo(dynamic dataObj, ErpGlVoucher voucher)
    {
        // The cast to object lets the null check bind statically on a dynamic argument.
        ArgumentNullException.ThrowIfNull((object?)dataObj);
        ArgumentNullException.ThrowIfNull(voucher);

        // SetShorthand is used uniformly for every header field.
        LobjectsDataAccess.SetShorthand(dataObj, "NUMBER", voucher.Number);
        if (voucher.DocumentNumber is not null)
        {
            LobjectsDataAccess.SetShorthand(dataObj, "DOC_NUMBER", voucher.DocumentNumber);
        }
        // The date is sent as midnight, so a time of day is never written.
        LobjectsDataAccess.SetShorthand(dataObj, "DATE", voucher.Date.ToDateTime(TimeOnly.MinValue));
        // Unknown and any unlisted value both become 0, which ParseType reads back as Unknown.
        // Only types mapped to 1 through 7 survive a round trip.
        LobjectsDataAccess.SetShorthand(dataObj, "TYPE", MapTypeToTrcode(voucher.Type));
        if (!string.IsNullOrEmpty(voucher.Description))
        {
            LobjectsDataAccess.SetShorthand(dataObj, "NOTES1", voucher.Description);
        }

        // Tell LOGO the header is in line-based document-detail mode.
        try { LobjectsDataAccess.SetShorthand(dataObj, "LINEBASEDDOCDET", 1); }
        catch { /* bridge may not surface this property on every template */ }
    }

    /// <summary>
    /// Append one EMFLINE line to a DialogEx accounting-voucher session.
    ///
    /// <para><c>ACCOUNTREF</c> and <c>CENTERREF</c> are deliberately not set;
    /// the account is written by code via <c>GL_CODE</c>.</para>
    /// </summary>
    public static void AppendLineToLogo(dynamic dataObj, ErpGlVoucherLine line)
    {
        ArgumentNullException.ThrowIfNull((object?)dataObj);
        ArgumentNullException.ThrowIfNull(line);
        // An empty or whitespace account code throws before AppendNewLine runs, so the session
        // never gets a line without GL_CODE.
        ArgumentException.ThrowIfNullOrWhiteSpace(line.AccountCode);

        // Every SetLineField call below targets this new line, so it must be created first.
        var acc = LobjectsDataAccess.AppendNewLine(dataObj);
        LobjectsDataAccess.SetLineField(acc, "GL_CODE", line.AccountCode);
        // SIGN is 1 only for a pure credit line, where credit is above zero and debit is exactly
        // zero. A debit line, an all-zero line or a line with both amounts gets 0. For example,
        // Debit 0 and Credit 150 gives 1, while Debit 10 and Credit 150 gives 0.
        LobjectsDataAccess.SetLineField(acc, "SIGN", line.Credit > 0m && line.Debit == 0m ? 1 : 0);
        // The dialog takes double, so very large or very precise decimal amounts can lose
        // low-order digits here.
        LobjectsDataAccess.SetLineField(acc, "DEBIT", (double)line.Debit);
        LobjectsDataAccess.SetLineField(acc, "CREDIT", (double)line.Credit);
        if (!string.IsNullOrEmpty(line.CostCenterCode))
        {
            LobjectsDataAccess.SetLineField(acc, "OHP_CODE", line.CostCenterCode);
        }
        if (!string.IsNullOrEmpty(line.ProjectCode))
        {
            LobjectsDataAccess.SetLineField(acc, "PROJECT_CODE", line.ProjectCode);
        }
        if (!string.IsNullOrEmpty(line.Description))
        {
            LobjectsDataAccess.SetLineField(acc, "DESCRIPTION", line.Description);
        }
        // Each optional flag has its own try so that a failure on one does not skip the next. Any
        // exception is swallowed here, not only a missing property.
        try { LobjectsDataAccess.SetLineField(acc, "EBOOK_UNDOCUMENTED", 1); }
        catch { /* bridge may not surface this property on every template */ }
        try { LobjectsDataAccess.SetLineField(acc, "EBOOK_DOCTYPE", 99); }
        catch { /* bridge may not surface this property on every template */ }
    }

    public static int MapTypeToTrcode(ErpGlVoucherType type) => type switch
    {
        ErpGlVoucherType.AccrualOpening => 1,
        ErpGlVoucherType.Revaluation => 2,
        ErpGlVoucherType.Closing => 3,
        ErpGlVoucherType.Transfer => 4,
        ErpGlVoucherType.Closure => 5,
        ErpGlVoucherType.Opening => 6,
        ErpGlVoucherType.Calculating => 7,
        ErpGlVoucherType.Unknown => 0,
        _ => 0,
    };

    private static ErpGlVoucherType ParseType(ErpRow row)
    {
        var raw = AsLong(row, "TRCODE");
        // A missing TRCODE, an unparsable one, or a code outside 1 through 7 all map to Unknown.
        return raw switch
        {
            1 => ErpGlVoucherType.AccrualOpening,
            2 => ErpGlVoucherType.Revaluation,
            3 => ErpGlVoucherType.Closing,
            4 => ErpGlVoucherType.Transfer,
            5 => ErpGlVoucherType.Closure,
            6 => ErpGlVoucherType.Opening,
            7 => ErpGlVoucherType.Calculating,
            _ => ErpGlVoucherType.Unknown,
        };
    }

    // ----- ErpRow value coercion (LOGO types -> ERP scalars) -----

    private static string? AsString(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var value) || value is null || value is DBNull) return null;
        // Driver may return space-padded CHAR columns; trim trailing whitespace.
        var s = value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
        // The empty check runs before trimming, so a whitespace-only value such as "   " comes
        // back as "" and not as null.
        return string.IsNullOrEmpty(s) ? null : s.TrimEnd();
    }

    private static long? AsLong(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var value) || value is null || value is DBNull) return null;
        // Decimal and double values are truncated toward zero, so 3.9 becomes 3 and -3.9 becomes
        // -3.
        return value switch
        {
            long l => l,
            int i => i,
            short s => s,
            byte b => b,
            decimal dd => (long)dd,
            double d => (long)d,
            _ => long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null,
        };
    }

    private static decimal? AsDecimal(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var value) || value is null || value is DBNull) return null;
        return value switch
        {
            decimal d => d,
            double d => (decimal)d,
            float f => (decimal)f,
            long l => l,
            int i => i,
            short s => s,
            byte b => b,
            _ => decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : null,
        };
    }

    private static DateOnly? AsDateOnly(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var value) || value is null || value is DBNull) return null;
        // A DateTimeOffset keeps its own clock date and is not converted to UTC. Strings and other
        // types give null, so text dates are not parsed.
        return value switch
        {
            DateTime dt => DateOnly.FromDateTime(dt),
            DateTimeOffset dto => DateOnly.FromDateTime(dto.DateTime),
            DateOnly d => d,
            _ => null,
        };
    }
}
