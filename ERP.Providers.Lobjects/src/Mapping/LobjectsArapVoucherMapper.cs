using System.Globalization;
using ERP.Core.Contracts;
using ERP.Core.Models;
using ERP.Core.Models.Entities;

namespace ERP.Providers.Lobjects.Mapping;

/// <summary>
/// Maps Logo's CLFICHE (AR/AP slips) and their CLFLINE rows between Logo column
/// names and the ERP model — read side (rows → <see cref="ErpArapVoucher"/>) and
/// write side (<see cref="ErpArapVoucher"/> → Logo data object).
/// </summary>
internal static class LobjectsArapVoucherMapper
{
    /// <summary>The module number of the AR/AP (cari) family.</summary>
    public const int CariModuleNr = 5;

    /// <summary>Time-column candidates for the CLFICHE header, in probe order.</summary>
    public static readonly string[] HeaderTimeCandidates = ["FTIME", "TIME"];

    /// <summary>General-expression column candidates for the CLFICHE header, in probe order.</summary>
    public static readonly string[] HeaderGenExpCandidates = ["GENEXP", "GENEXP1"];

    /// <summary>Line parent-ref column candidates — <c>CLFICHEREF</c> first,
    /// <c>SOURCEFREF</c> second.</summary>
    public static readonly string[] LineParentRefCandidates = ["CLFICHEREF", "SOURCEFREF"];

    /// <summary>Line-number column candidates, in probe order.</summary>
    public static readonly string[] LineNoCandidates = ["LINENO", "LINENR"];

    /// <summary>Auxiliary-code column candidates.</summary>
    public static readonly string[] LineAuxCodeCandidates = ["AUXIL_CODE"];

    /// <summary>Debit column candidates.</summary>
    public static readonly string[] LineDebitCandidates = ["DEBIT"];

    /// <summary>
    /// The CLFICHE header projection. The time and general-expression columns are
    /// resolved at call time and projected as typed NULLs when absent.
    /// </summary>
    public static string HeaderSelectColumns(string? timeColumn = null, string? genExpColumn = null)
    {
        // Absent columns are projected as typed NULLs under the canonical aliases FTIME and
        // GENEXP, so FromHeaderRow can always read "GENEXP" whichever candidate was resolved.
        return string.Concat(
            "F.LOGICALREF AS LOGICALREF, F.FICHENO AS FICHENO, F.DOCODE AS DOCODE, F.DATE_ AS DATE_, ",
            SqlProjection.ColumnOrNull("F", timeColumn, "FTIME", "INT"), ", ",
            "F.TRCODE AS TRCODE, ",
            SqlProjection.ColumnOrNull("F", genExpColumn, "GENEXP", "VARCHAR(255)"));
    }

    /// <summary>The CLFICHE header FROM clause, aliased <c>F</c>.</summary>
    public static string HeaderFromClause(int firmNumber, int periodNumber) =>
        "FROM " + LobjectsTableNames.ClFiche(firmNumber, periodNumber) + " F";

    /// <summary>
    /// The CLFLINE projection. Parent ref, line number and auxiliary code are
    /// resolved at call time; when no debit column is available, DEBIT and CREDIT
    /// are derived from <c>SIGN</c> and <c>AMOUNT</c>. The AR/AP code comes from
    /// the joined <c>CLCARDS</c> row.
    /// </summary>
    public static string LineSelectColumns(string? parentRefColumn = null, string? lineNoColumn = null, string? auxCodeColumn = null, string? debitColumn = null)
    {
        // With no debit column, SIGN 0 puts AMOUNT in DEBIT and SIGN 1 puts it in CREDIT; any
        // other SIGN yields 0 on both sides. For example SIGN 1, AMOUNT 250 gives DEBIT 0, CREDIT
        // 250.
        var debitCreditProjection = string.IsNullOrWhiteSpace(debitColumn)
            ? "CASE WHEN L.SIGN = 0 THEN L.AMOUNT ELSE 0 END AS DEBIT, CASE WHEN L.SIGN = 1 THEN L.AMOUNT ELSE 0 END AS CREDIT"
            : "L.DEBIT AS DEBIT, L.CREDIT AS CREDIT";

        // Aliases are fixed to the names FromLineRow reads (CLFICHEREF, LINENO, AUXIL_CODE,
        // ARPCODE), so a resolved alternative such as LINENR or SOURCEFREF still maps under the
        // first candidate's name.
        return string.Concat(
            "L.LOGICALREF AS LOGICALREF, ", SqlProjection.ColumnOrNull("L", parentRefColumn, "CLFICHEREF", "INT"), ", ", SqlProjection.ColumnOrNull("L", lineNoColumn, "LINENO", "SMALLINT"), ", ",
            "L.CLIENTREF AS CLIENTREF, ARP.CODE AS ARPCODE, ", SqlProjection.ColumnOrNull("L", auxCodeColumn, "AUXIL_CODE", "VARCHAR(20)"), ", ", debitCreditProjection, ", ",
            "L.LINEEXP AS LINEEXP, L.TRCURR AS TRCURR, L.REPORTRATE AS REPORTRATE");
    }

    /// <summary>The CLFLINE FROM clause, LEFT OUTER JOINed to the firm's
    /// <c>CLCARDS</c> on <c>CLIENTREF</c>.</summary>
    public static string LineFromClause(int firmNumber, int periodNumber) =>
        $"FROM {LobjectsTableNames.ClFLine(firmNumber, periodNumber)} L " +
            $"LEFT OUTER JOIN {LobjectsTableNames.ClCards(firmNumber)} ARP " +
            "ON ARP.LOGICALREF = L.CLIENTREF";

    /// <summary>
    /// Maps one CLFICHE header row + its already-mapped lines onto the ERP
    /// header. Provenance exposed under the <c>"LOBJECTS:"</c> prefix.
    /// </summary>
    public static ErpArapVoucher FromHeaderRow(ErpRow row, IReadOnlyList<ErpArapVoucherLine> lines, ErpProvenance provenance)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(provenance);

        // A missing FICHENO becomes an empty number, and a missing date becomes DateOnly.MinValue
        // instead of failing.
        var entity = new ErpArapVoucher
        {
            Number = AsString(row, "FICHENO") ?? string.Empty,
            DocumentNumber = AsString(row, "DOCODE"),
            Date = AsDateOnly(row, "DATE_") ?? DateOnly.MinValue,
            Type = ParseType(row),
            Description = AsString(row, "GENEXP"),
            Lines = lines,
            Provenance = provenance
        };

        // The extension is added only when LOGICALREF is present and convertible, so consumers
        // must handle its absence.
        var refValue = AsLong(row, "LOGICALREF");
        if (refValue is long refLong)
        {
            entity.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue
            {
                Name = "LOGICALREF",
                Kind = ErpFieldKind.Ref,
                Origin = ErpFieldOrigin.Erp,
                Value = refLong
            };
        }

        return entity;
    }

    /// <summary>Maps one CLFLINE row (read side) onto an <see cref="ErpArapVoucherLine"/>.
    /// A positive <c>CLIENTREF</c> is exposed as a lookup into <c>CLCARDS</c>.</summary>
    public static ErpArapVoucherLine FromLineRow(ErpRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        var entity = new ErpArapVoucherLine
        {
            LineNumber = (int)(AsLong(row, "LINENO") ?? 0),
            ArpCode = AsString(row, "ARPCODE") ?? string.Empty,
            AuxiliaryCode = AsString(row, "AUXIL_CODE"),
            Debit = AsDecimal(row, "DEBIT") ?? 0m,
            Credit = AsDecimal(row, "CREDIT") ?? 0m,
            Description = AsString(row, "LINEEXP"),
            CurrencyCode = AsString(row, "TRCURR"),
            ExchangeRate = AsDecimal(row, "REPORTRATE")
        };

        var refValue = AsLong(row, "LOGICALREF");
        if (refValue is long refLong)
        {
            entity.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue
            {
                Name = "LOGICALREF",
                Kind = ErpFieldKind.Ref,
                Origin = ErpFieldOrigin.Erp,
                Value = refLong
            };
        }

        var clientRefValue = AsLong(row, "CLIENTREF");
        // Zero or negative CLIENTREF values are not exposed as a lookup.
        if (clientRefValue is long clientRefLong && clientRefLong > 0)
        {
            entity.Extensions["LOBJECTS:CLIENTREF"] = new ErpFieldValue
            {
                Name = "CLIENTREF",
                Kind = ErpFieldKind.Lookup,
                Origin = ErpFieldOrigin.Erp,
                Value = clientRefLong,
                RefersTo = "CLCARDS"
            };
        }

        return entity;
    }

    /// <summary>
    /// Builds a provenance snapshot from the capabilities; CapturedAt is taken from the UTC clock
    /// at call time.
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

    /// <summary>Applies one ERP AR/AP voucher header onto a Logo data object using
    /// <b>SetShorthand</b> (dynamic). The date is written as a <see cref="DateTime"/>
    /// at midnight.</summary>
    public static void ApplyHeaderToLogo(dynamic dataObj, ErpArapVoucher voucher)
    {
        // The cast to object is needed because a dynamic argument would otherwise be dispatched at
        // run time.
        ArgumentNullException.ThrowIfNull((object?)dataObj);
        ArgumentNullException.ThrowIfNull(voucher);

        LobjectsDataAccess.SetShorthand(dataObj, "NUMBER", voucher.Number);
        // A null document number leaves the Logo field unset rather than overwriting it.
        if (voucher.DocumentNumber is not null)
        {
            LobjectsDataAccess.SetShorthand(dataObj, "DOC_NUMBER", voucher.DocumentNumber);
        }
        // The write side uses midnight with an unspecified DateTime kind.
        LobjectsDataAccess.SetShorthand(dataObj, "DATE", voucher.Date.ToDateTime(TimeOnly.MinValue));
        // Only the first TRCODE is written; an unmapped type writes 0.
        LobjectsDataAccess.SetShorthand(dataObj, "TYPE", MapTypeToTrcodes(voucher.Type)[0]);
        // Empty descriptions are skipped; the header description goes to NOTES1, while reads come
        // from GENEXP.
        if (!string.IsNullOrEmpty(voucher.Description))
        {
            LobjectsDataAccess.SetShorthand(dataObj, "NOTES1", voucher.Description);
        }
    }

    /// <summary>Appends one ERP AR/AP voucher line to a Logo data object using
    /// <b>AppendNewLine</b> / <b>SetLineField</b> (dynamic).</summary>
    public static void AppendLineToLogo(dynamic dataObj, ErpArapVoucherLine line)
    {
        ArgumentNullException.ThrowIfNull((object?)dataObj);
        ArgumentNullException.ThrowIfNull(line);
        // Lines must carry an AR/AP code before a Logo line is appended, so a failing line adds
        // nothing.
        ArgumentException.ThrowIfNullOrWhiteSpace(line.ArpCode);

        // Fields are set on the line just appended; the order matters only in that AppendNewLine
        // must run first.
        var items = LobjectsDataAccess.AppendNewLine(dataObj);
        LobjectsDataAccess.SetLineField(items, "ARP_CODE", line.ArpCode);
        // Both DEBIT and CREDIT are always written, including zeros.
        LobjectsDataAccess.SetLineField(items, "DEBIT", line.Debit);
        LobjectsDataAccess.SetLineField(items, "CREDIT", line.Credit);
        if (!string.IsNullOrEmpty(line.AuxiliaryCode))
        {
            LobjectsDataAccess.SetLineField(items, "AUXIL_CODE", line.AuxiliaryCode);
        }
        if (!string.IsNullOrEmpty(line.Description))
        {
            LobjectsDataAccess.SetLineField(items, "DESCRIPTION", line.Description);
        }
    }

    /// <summary>Logo TRCODE value(s) for an ERP voucher type (1, 2, 3, 4, 12, 70);
    /// any other type yields a single 0.</summary>
    public static int[] MapTypeToTrcodes(ErpArapVoucherType type) => type switch
    {
        ErpArapVoucherType.AccrualReceivable => [ 1 ],
        ErpArapVoucherType.AccrualPayable => [ 2 ],
        ErpArapVoucherType.DebtWithPayment => [ 3 ],
        ErpArapVoucherType.CreditWithPayment => [ 4 ],
        ErpArapVoucherType.InitialBalance => [ 12 ],
        ErpArapVoucherType.DebitCreditFlipCorrection => [ 70 ],
        _ => new int[1]
    };

    /// <summary>Inverse of <see cref="MapTypeToTrcodes"/> for the read side; a
    /// missing or unknown code maps to Undefined.</summary>
    private static ErpArapVoucherType ParseType(ErpRow row)
    {
        var tr = AsLong(row, "TRCODE");
        // Unknown or missing codes, including 0, read back as Undefined, which mirrors the
        // write-side default.
        return tr switch
        {
            null => ErpArapVoucherType.Undefined,
            1 => ErpArapVoucherType.AccrualReceivable,
            2 => ErpArapVoucherType.AccrualPayable,
            3 => ErpArapVoucherType.DebtWithPayment,
            4 => ErpArapVoucherType.CreditWithPayment,
            12 => ErpArapVoucherType.InitialBalance,
            70 => ErpArapVoucherType.DebitCreditFlipCorrection,
            _ => ErpArapVoucherType.Undefined
        };
    }

    private static string? AsString(ErpRow row, string col)
    {
        // Strings are trimmed only at the end, and an empty value comes back as null, so callers
        // see null rather than "".
        if (!row.TryGetValue(col, out var v) || v is null or DBNull) return null;
        var s = v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
        return string.IsNullOrEmpty(s) ? null : s.TrimEnd();
    }

    private static long? AsLong(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var v) || v is null or DBNull) return null;
        // Decimal and double values are truncated toward zero, not rounded; 3.9 becomes 3.
        // Unrecognised types fall back to integer parsing, and a failed parse yields null.
        return v switch
        {
            long l => l,
            int i => i,
            short s => s,
            byte b => b,
            decimal m => (long)m,
            double d => (long)d,
            _ => long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null
        };
    }

    private static decimal? AsDecimal(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var v) || v is null or DBNull) return null;
        // Double and float conversions throw OverflowException when the value is outside decimal's
        // range.
        return v switch
        {
            decimal m => m,
            double d => (decimal)d,
            float f => (decimal)f,
            long l => l,
            int i => i,
            short s => s,
            byte b => b,
            _ => decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : null
        };
    }

    private static DateOnly? AsDateOnly(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var v) || v is null or DBNull) return null;
        // A DateTimeOffset keeps its own local date, with no UTC conversion. String or other
        // values yield null, so the header date becomes DateOnly.MinValue.
        return v switch
        {
            DateTime dt => DateOnly.FromDateTime(dt),
            DateTimeOffset dto => DateOnly.FromDateTime(dto.DateTime),
            DateOnly d => d,
            _ => null
        };
    }
}
