using System.Globalization;
using ERP.Core.Contracts;
using ERP.Core.Models;
using ERP.Core.Models.Entities;

namespace ERP.Providers.Lobjects.Mapping;

/// <summary>
/// Maps between the Logo Objects data model and <see cref="ErpSalesInvoice"/> /
/// <see cref="ErpSalesInvoiceLine"/>. Owns three concerns:
/// <list type="number">
/// <item>
/// <description>Column selection — exposes <see cref="HeaderSelectColumns"/> /
/// <see cref="LineSelectColumns"/> plus column-name "candidate" lists per
/// optional field.</description>
/// </item>
/// <item>
/// <description><see cref="FromHeaderRow"/> / <see cref="FromLineRow"/> — turn a normalized
/// <see cref="ErpRow"/> into the strongly-typed entity, populating the stashed
/// <c>LOGICALREF</c> (and <c>CLIENTREF</c> on headers, <c>STOCKREF</c> on lines).</description>
/// </item>
/// <item>
/// <description><see cref="ApplyHeaderToLogo"/> / <see cref="AppendLineToLogo"/> — drive
/// <c>LobjectsDataAccess</c>'s shorthand API on a Logo data object. They work for new
/// and amended documents alike.</description>
/// </item>
/// </list>
/// </summary>
internal static class LobjectsSalesInvoiceMapper
{
    // ────────────────────────────────────────────────────────────────────────────────
    // Probe candidate lists — tuples in priority order, where the first match wins.
    // ────────────────────────────────────────────────────────────────────────────────
    public static readonly string[] HeaderTimeCandidates = { "FTIME", "TIME_" };
    public static readonly string[] CurrSelDetailsCandidates = { "CURRSEL_DETAILS" };
    public static readonly string[] TrCurrRateCandidates = { "TRCURR_RATE", "TRRATE" };

    public static readonly string[] LineNoCandidates = { "LINENO", "LINENO_", "LINENR" };
    public static readonly string[] LineDescrCandidates = { "LINEDESCR", "LINEEXP" };
    public static readonly string[] LineUomNameCandidates = { "UOMNAME" };
    public static readonly string[] LineUomRefCandidates = { "UOMREF" };

    // ────────────────────────────────────────────────────────────────────────────────
    // Column projections — header.
    //
    // <remarks>
    // The stable columns are selected directly. Optional columns (time, currency
    // details, exchange rate) are passed in as resolved column names; an unresolved
    // column reads as NULL under its fixed alias.
    // </remarks>
    // ────────────────────────────────────────────────────────────────────────────────
    public static string HeaderSelectColumns(
        string? timeColumn = null,
        string? currSelDetailsColumn = null,
        string? trCurrRateColumn = null)
    {
        // The aliases here are the keys that FromHeaderRow reads. Renaming one means changing the
        // matching AsX call as well.
        return
            "INV.LOGICALREF AS LOGICALREF, " +
            "INV.FICHENO AS FICHENO, " +
            "INV.DOCODE AS DOCODE, " +
            "INV.DATE_ AS DATE_, " +
            SqlProjection.ColumnOrNull("INV", timeColumn, "FTIME", "INT") + ", " +
            "INV.TRCODE AS TRCODE, " +
            "INV.CLIENTREF AS CLIENTREF, " +
            "ARP.CODE AS ARPCODE, " +
            SqlProjection.ColumnOrNull("INV", currSelDetailsColumn, "CURRSEL_DETAILS", "INT") + ", " +
            SqlProjection.ColumnOrNull("INV", trCurrRateColumn, "TRCURR_RATE", "FLOAT") + ", " +
            "INV.NETTOTAL AS NETTOTAL, " +
            "INV.GROSSTOTAL AS GROSSTOTAL";
    }

    public static string HeaderFromClause(int firmNumber, int periodNumber)
    {
        // LEFT OUTER JOIN keeps invoices whose CLIENTREF has no matching card; ARPCODE is then
        // NULL and maps to an empty ArpCode.
        return
            $"FROM {LobjectsTableNames.Invoice(firmNumber, periodNumber)} INV " +
            $"LEFT OUTER JOIN {LobjectsTableNames.ClCards(firmNumber)} ARP " +
            "ON ARP.LOGICALREF = INV.CLIENTREF";
    }

    // ────────────────────────────────────────────────────────────────────────────────
    // Column projections — line.
    //
    // <remarks>
    // The unit name comes either directly from a <c>UOMNAME</c> column on the line
    // table or, when only a <c>UOMREF</c> column exists, from the joined unit set
    // line table (alias <c>UL</c>). Both paths surface under the <c>UOMNAME</c> alias.
    // </remarks>
    // ────────────────────────────────────────────────────────────────────────────────
    public static string LineSelectColumns(
        string? lineNoColumn = null,
        string? lineDescrColumn = null,
        string? uomNameColumn = null,
        string? uomRefColumn = null)
    {
        // UOMNAME: prefer explicit UOMNAME on the line table; otherwise pull from
        // UNITSET_L via UOMREF join alias UL.
        var uomSelect = !string.IsNullOrWhiteSpace(uomNameColumn)
            ? SqlProjection.ColumnOrNull("L", uomNameColumn, "UOMNAME", "VARCHAR(20)")
            : SqlProjection.ExpressionOrNull(
                string.IsNullOrWhiteSpace(uomRefColumn) ? null : "UL.NAME",
                "UOMNAME",
                "VARCHAR(20)");

        // The aliases must match the keys that FromLineRow reads, including UOMNAME for both unit
        // paths.
        return
            "L.LOGICALREF AS LOGICALREF, " +
            "L.INVOICEREF AS INVOICEREF, " +
            SqlProjection.ColumnOrNull("L", lineNoColumn, "LINENO", "SMALLINT") + ", " +
            "L.STOCKREF AS STOCKREF, " +
            "ITM.CODE AS ITEMCODE, " +
            SqlProjection.ColumnOrNull("L", lineDescrColumn, "LINEDESCR", "VARCHAR(255)") + ", " +
            "L.AMOUNT AS AMOUNT, " +
            uomSelect + ", " +
            "L.PRICE AS PRICE, " +
            "L.VAT AS VAT, " +
            "L.TOTAL AS TOTAL";
    }

    public static string LineFromClause(int firmNumber, int periodNumber, string? uomRefColumn = null)
    {
        // Lines LEFT OUTER JOIN items ON ITM.LOGICALREF = L.STOCKREF.
        var clause =
            $"FROM {LobjectsTableNames.StLine(firmNumber, periodNumber)} L " +
            $"LEFT OUTER JOIN {LobjectsTableNames.Items(firmNumber)} ITM " +
            "ON ITM.LOGICALREF = L.STOCKREF";

        // With a UOMREF column the unit set lines are joined; otherwise UOMNAME is read
        // directly off the line table and the join is skipped.
        if (!string.IsNullOrWhiteSpace(uomRefColumn))
        {
            // This join is what makes UL.NAME available to LineSelectColumns. Both methods must be
            // given the same uomRefColumn, or the select will refer to an alias that is not
            // joined.
            clause +=
                $" LEFT OUTER JOIN {LobjectsTableNames.UnitSetL(firmNumber)} UL " +
                $"ON UL.LOGICALREF = L.[{uomRefColumn.Replace("]", "]]")}]";
        }

        return clause;
    }

    // ────────────────────────────────────────────────────────────────────────────────
    // Row → entity (read path).
    // ────────────────────────────────────────────────────────────────────────────────
    public static ErpSalesInvoice FromHeaderRow(
        ErpRow row,
        IReadOnlyList<ErpSalesInvoiceLine> lines,
        ErpProvenance provenance)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(provenance);

        // A missing number, account code or date falls back to an empty string or
        // DateOnly.MinValue rather than null, so the entity is always built.
        var invoice = new ErpSalesInvoice
        {
            Number = AsString(row, "FICHENO") ?? string.Empty,
            DocumentNumber = AsString(row, "DOCODE"),
            Date = AsDateOnly(row, "DATE_") ?? DateOnly.MinValue,
            Time = AsTimeOnly(row, "FTIME"),
            ArpCode = AsString(row, "ARPCODE") ?? string.Empty,
            InvoiceType = ParseInvoiceType(row),
            CurrencyCode = AsString(row, "CURRSEL_DETAILS"),
            ExchangeRate = AsDecimal(row, "TRCURR_RATE"),
            NetTotal = AsDecimal(row, "NETTOTAL"),
            GrandTotal = AsDecimal(row, "GROSSTOTAL"),
            Lines = lines,
            Provenance = provenance
        };

        // Stash logical refs as carrier fields — mutation path reads them back. The keys
        // carry a LOBJECTS: prefix to avoid collisions with modeled fields.
        var logicalRef = AsLong(row, "LOGICALREF");
        // A reference of 0 is still stashed here. Only CLIENTREF and STOCKREF drop non-positive
        // values.
        if (logicalRef is { } lref)
        {
            invoice.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue
            {
                Name = "LOGICALREF",
                Kind = ErpFieldKind.Integer,
                Origin = ErpFieldOrigin.StandardSurface,
                Value = lref
            };
        }

        var customerLogicalRef = AsLong(row, "CLIENTREF");
        // A CLIENTREF of zero or below is treated as "no customer" and is not stashed.
        if (customerLogicalRef is { } cref && cref > 0)
        {
            invoice.Extensions["LOBJECTS:CLIENTREF"] = new ErpFieldValue
            {
                Name = "CLIENTREF",
                Kind = ErpFieldKind.Reference,
                Origin = ErpFieldOrigin.StandardSurface,
                Value = cref,
                RefersTo = "CLCARDS"
            };
        }

        return invoice;
    }

    public static ErpSalesInvoiceLine FromLineRow(ErpRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        var line = new ErpSalesInvoiceLine
        {
            LineNumber = (int)AsLong(row, "LINENO").GetValueOrDefault(),
            ItemCode = AsString(row, "ITEMCODE") ?? string.Empty,
            Description = AsString(row, "LINEDESCR"),
            Quantity = AsDecimal(row, "AMOUNT").GetValueOrDefault(),
            UnitCode = AsString(row, "UOMNAME"),
            UnitPrice = AsDecimal(row, "PRICE"),
            VatRate = AsDecimal(row, "VAT"),
            LineTotal = AsDecimal(row, "TOTAL")
        };

        // Line-level logical ref stashed for mutation. Not surfaced as ErpSalesInvoiceLine.Number
        // — Number means document number (FICHENO), which is a header concept.
        var logicalRef = AsLong(row, "LOGICALREF");
        if (logicalRef is { } lref)
        {
            line.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue
            {
                Name = "LOGICALREF",
                Kind = ErpFieldKind.Integer,
                Origin = ErpFieldOrigin.StandardSurface,
                Value = lref
            };
        }

        // The stock card logical-ref handle is stashed for the mutation path.
        var stockRef = AsLong(row, "STOCKREF");
        // A STOCKREF of zero or below is not stashed, matching the CLIENTREF rule on headers.
        if (stockRef is { } sref && sref > 0)
        {
            line.Extensions["LOBJECTS:STOCKREF"] = new ErpFieldValue
            {
                Name = "STOCKREF",
                Kind = ErpFieldKind.Reference,
                Origin = ErpFieldOrigin.StandardSurface,
                Value = sref,
                RefersTo = "ITEMS"
            };
        }

        return line;
    }

    public static ErpProvenance BuildProvenance(IErpCapabilities capabilities)
    {
        ArgumentNullException.ThrowIfNull(capabilities);
        // CapturedAt is taken at call time in UTC, so each call yields a new timestamp.
        return new ErpProvenance
        {
            ProviderName = capabilities.ProviderName,
            ProviderVersion = capabilities.ProviderVersion,
            BackendVersion = capabilities.BackendVersion,
            SchemaFingerprint = capabilities.SchemaFingerprint,
            CapturedAt = DateTimeOffset.UtcNow
        };
    }

    // ────────────────────────────────────────────────────────────────────────────────
    // Entity → Logo (write path).
    //
    // <remarks>
    // These methods drive the shorthand API of <c>LobjectsDataAccess</c>. They are
    // agnostic about new vs amend — for an amend the caller loads the existing record
    // first.
    // </remarks>
    //
    // <para>
    // The data object is taken as <c>dynamic</c> rather than a concrete Logo type so
    // the mapper does not depend on the Logo Objects assembly; calls are bound at runtime.
    // </para>
    // ────────────────────────────────────────────────────────────────────────────────
    public static void ApplyHeaderToLogo(
        dynamic dataObj,
        ErpSalesInvoice invoice)
    {
        ArgumentNullException.ThrowIfNull((object?)dataObj);
        ArgumentNullException.ThrowIfNull(invoice);

        // NUMBER and ARP_CODE are always written, even when empty, unlike the optional fields
        // below.
        LobjectsDataAccess.SetShorthand(dataObj, "NUMBER", invoice.Number);

        // A null DocumentNumber leaves DOC_NUMBER untouched, so on an amend the loaded value is
        // kept. An empty string is still written.
        if (invoice.DocumentNumber is not null)
        {
            LobjectsDataAccess.SetShorthand(dataObj, "DOC_NUMBER", invoice.DocumentNumber);
        }

        // Only the date is sent, with the time set to midnight. invoice.Time is not written.
        LobjectsDataAccess.SetShorthand(dataObj, "DATE", invoice.Date.ToDateTime(TimeOnly.MinValue));
        // An invoice type of None maps to TYPE 0.
        LobjectsDataAccess.SetShorthand(dataObj, "TYPE", MapInvoiceTypeToTrcode(invoice.InvoiceType));
        LobjectsDataAccess.SetShorthand(dataObj, "ARP_CODE", invoice.ArpCode);

        // AuxilCode is optional. Skip silently when not set.
        if (!string.IsNullOrEmpty(invoice.AuxilCode))
        {
            LobjectsDataAccess.SetShorthand(dataObj, "AUXIL_CODE", invoice.AuxilCode);
        }
    }

    public static void AppendLineToLogo(
        dynamic dataObj,
        ErpSalesInvoiceLine line)
    {
        ArgumentNullException.ThrowIfNull((object?)dataObj);
        ArgumentNullException.ThrowIfNull(line);

        // AppendNewLine() then SetLineField with slot identity (TYPE=0,
        // MASTER_CODE=<itemCode>, UNIT_CODE=<unit>, …).
        var newLine = LobjectsDataAccess.AppendNewLine(dataObj);
        // TYPE 0 is always set, so every appended line is written with the same line type
        // regardless of the item.
        LobjectsDataAccess.SetLineField(newLine, "TYPE", 0);
        LobjectsDataAccess.SetLineField(newLine, "MASTER_CODE", line.ItemCode);
        // Null or empty unit codes are skipped, leaving UNIT_CODE to whatever the data object
        // defaults to.
        if (!string.IsNullOrEmpty(line.UnitCode))
        {
            LobjectsDataAccess.SetLineField(newLine, "UNIT_CODE", line.UnitCode);
        }

        // Quantity is always written, including 0.
        LobjectsDataAccess.SetLineField(newLine, "QUANTITY", line.Quantity);

        // A null price or VAT rate is not sent at all, which is different from sending 0.
        if (line.UnitPrice is { } price)
        {
            LobjectsDataAccess.SetLineField(newLine, "PRICE", price);
        }

        if (line.VatRate is { } vat)
        {
            LobjectsDataAccess.SetLineField(newLine, "VAT_RATE", vat);
        }

        // Per-line descriptions are optional in the canonical model. Setting an empty
        // string would actively clear the field on amend; skip when null/empty.
        if (!string.IsNullOrEmpty(line.Description))
        {
            LobjectsDataAccess.SetLineField(newLine, "DESCRIPTION", line.Description);
        }
    }

    // ────────────────────────────────────────────────────────────────────────────────
    // Mappings: canonical → Logo enums.
    //
    // <remarks>
    // Canonical <see cref="ErpSalesInvoiceType"/> maps to Logo's invoice <c>TRCODE</c>
    // (7, 8, 3, 4); anything else maps to 0.
    // </remarks>
    // ────────────────────────────────────────────────────────────────────────────────
    public static int MapInvoiceTypeToTrcode(ErpSalesInvoiceType type) => type switch
    {
        ErpSalesInvoiceType.Wholesale => 7,
        ErpSalesInvoiceType.Retail => 8,
        ErpSalesInvoiceType.ServiceWholesale => 3,
        ErpSalesInvoiceType.ServiceRetail => 4,
        _ => 0
    };

    // ────────────────────────────────────────────────────────────────────────────────
    // Internal helpers — typed extraction with NULL tolerance.
    // ────────────────────────────────────────────────────────────────────────────────
    private static string? AsString(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var v) || v is null || v is DBNull)
        {
            return null;
        }

        // Strings are used as-is; other types are formatted with the invariant culture so the text
        // does not depend on the machine's locale.
        var s = v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
        // Empty text becomes null, and trailing spaces are trimmed. Text that is only spaces comes
        // back as an empty string, not null.
        return string.IsNullOrEmpty(s) ? null : s.TrimEnd();
    }

    private static long? AsLong(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var v) || v is null || v is DBNull)
        {
            return null;
        }

        // Decimal and double values are truncated toward zero, so 12.9 becomes 12 and -12.9
        // becomes -12. Unrecognised types go through invariant integer parsing, and a parse
        // failure gives null rather than an exception.
        return v switch
        {
            long l => l,
            int i => i,
            short s => s,
            byte b => b,
            decimal d => (long)d,
            double x => (long)x,
            _ => long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? (long?)p : null
        };
    }

    private static decimal? AsDecimal(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var v) || v is null || v is DBNull)
        {
            return null;
        }

        // Integer and floating types widen to decimal. Anything else is parsed with the invariant
        // culture, so "1,234.5" is accepted and a failure gives null.
        return v switch
        {
            decimal d => d,
            double x => (decimal)x,
            float f => (decimal)f,
            long l => l,
            int i => i,
            short s => s,
            byte b => b,
            _ => decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out var p) ? (decimal?)p : null
        };
    }

    private static DateOnly? AsDateOnly(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var v) || v is null || v is DBNull)
        {
            return null;
        }

        // A DateTimeOffset keeps its own local date part with no conversion to UTC. Strings and
        // other types are not parsed and give null.
        return v switch
        {
            DateTime dt => DateOnly.FromDateTime(dt),
            DateTimeOffset dto => DateOnly.FromDateTime(dto.DateTime),
            DateOnly d => d,
            _ => null
        };
    }

    /// <summary>
    /// Decodes a numeric time value: below 24h it is read as seconds-since-midnight;
    /// otherwise it is read as an HHmmss integer. Non-numeric or out-of-range values
    /// fall through to NULL.
    /// </summary>
    private static TimeOnly? AsTimeOnly(ErpRow row, string col)
    {
        // Reuses AsLong, so decimal or double time values are truncated toward zero before
        // decoding.
        var numeric = AsLong(row, col);
        if (numeric is { } seconds && seconds >= 0)
        {
            // Only values under 86400 (one full day of seconds) are read as seconds since
            // midnight, so 45000 becomes 12:30:00 and never reaches the HHmmss decoding below.
            if (seconds < 86400)
            {
                var h = (int)(seconds / 3600);
                var m = (int)((seconds % 3600) / 60);
                var s = (int)(seconds % 60);
                // Since seconds is below 86400, h is at most 23 here.
                if (h >= 0 && h < 24)
                {
                    return new TimeOnly(h, m, s);
                }
            }

            // Fallback: HHmmss integer encoding (e.g. 153045 = 15:30:45).
            var hh = (int)(seconds / 10000);
            var mm = (int)((seconds / 100) % 100);
            var ss = (int)(seconds % 100);
            if (hh >= 0 && hh < 24 && mm >= 0 && mm < 60 && ss >= 0 && ss < 60)
            {
                return new TimeOnly(hh, mm, ss);
            }
        }

        // Negative, missing, NULL and unparseable values all end here as null rather than
        // throwing.
        return null;
    }

    /// <summary>
    /// Decode <c>TRCODE</c> int → canonical <see cref="ErpSalesInvoiceType"/>:
    /// 7=Wholesale, 8=Retail, 3=ServiceWholesale, 4=ServiceRetail. Unknown → <c>None</c>.
    /// </summary>
    private static ErpSalesInvoiceType ParseInvoiceType(ErpRow row)
    {
        var code = AsLong(row, "TRCODE");
        return code switch
        {
            7 => ErpSalesInvoiceType.Wholesale,
            8 => ErpSalesInvoiceType.Retail,
            3 => ErpSalesInvoiceType.ServiceWholesale,
            4 => ErpSalesInvoiceType.ServiceRetail,
            _ => ErpSalesInvoiceType.None
        };
    }
}
