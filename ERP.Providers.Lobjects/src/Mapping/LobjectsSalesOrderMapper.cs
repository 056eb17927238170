/*
 * Maps sales orders between the backend's order header and line tables and the ERP model, in both
 * directions. For reading, the select and from builders produce SQL fragments whose column aliases
 * are exactly the keys that FromHeaderRow, FromLineRow and the status parsers look up, so a
 * renamed alias just yields null fields. Lines are mapped first and handed into FromHeaderRow
 * together with a provenance from BuildProvenance. For writing, ApplyHeaderToLogo fills a dynamic
 * header object and AppendLineToLogo adds one detail line to it per call.
 */
using ERP.Core.Contracts;
using ERP.Core.Models;
using ERP.Core.Models.Entities;

namespace ERP.Providers.Lobjects.Mapping;

internal static class LobjectsSalesOrderMapper
{
    /// <summary>
    /// Candidate physical names for optional columns, in order of listing; nothing in this class
    /// reads them, so whichever name is chosen has to be passed into the select and from builders
    /// below.
    /// </summary>
    public static readonly string[] ShipDateCandidates = ["SHIPDATE"];
    public static readonly string[] ClosedCandidates = ["CLOSED"];
    public static readonly string[] LineNoCandidates = ["LINENO", "LINENO_", "LINENR"];
    public static readonly string[] LineDescrCandidates = ["LINEDESCR", "LINEEXP"];
    public static readonly string[] LineUomNameCandidates = ["UOMNAME"];
    public static readonly string[] LineUomRefCandidates = ["UOMREF"];
    public static readonly string[] LineClosedCandidates = ["CLOSED"];

    /// <summary>
    /// Each optional column goes through SqlProjection with a fixed alias and SQL type, so the
    /// result keeps the same alias set whichever name is passed.
    /// </summary>
    public static string HeaderSelectColumns(string? shipDateColumn = null, string? closedColumn = null)
    {
        return "O.LOGICALREF AS LOGICALREF, O.FICHENO AS FICHENO, O.DOCODE AS DOCODE, O.DATE_ AS DATE_, " +
               SqlProjection.ColumnOrNull("O", shipDateColumn, "SHIPDATE", "DATETIME") + ", " +
               "O.CLIENTREF AS CLIENTREF, ARP.CODE AS ARPCODE, O.STATUS AS STATUS, " +
               SqlProjection.ColumnOrNull("O", closedColumn, "CLOSED", "SMALLINT") + ", " +
               "O.CANCELLED AS CANCELLED, O.TRCURR AS TRCURR, O.REPORTRATE AS REPORTRATE, " +
               "O.NETTOTAL AS NETTOTAL, O.GROSSTOTAL AS GROSSTOTAL";
    }

    /// <summary>
    /// The left join keeps orders whose CLIENTREF matches no card; ARPCODE is then null and
    /// FromHeaderRow turns it into an empty ArpCode.
    /// </summary>
    public static string HeaderFromClause(int firmNumber, int periodNumber)
    {
        return $"FROM {LobjectsTableNames.OrFiche(firmNumber, periodNumber)} O " +
               $"LEFT OUTER JOIN {LobjectsTableNames.ClCards(firmNumber)} ARP " +
               "ON ARP.LOGICALREF = O.CLIENTREF";
    }

    public static string LineSelectColumns(string? lineNoColumn = null, string? lineDescrColumn = null,
                                           string? uomNameColumn = null, string? uomRefColumn = null,
                                           string? closedColumn = null)
    {
        // A name column on the line wins; otherwise UL.NAME is used, which exists only if
        // LineFromClause was given the same uomRefColumn, so both calls must agree on that
        // argument.
        var uomExpression = !string.IsNullOrWhiteSpace(uomNameColumn)
            ? SqlProjection.ColumnOrNull("L", uomNameColumn, "UOMNAME", "VARCHAR(20)")
            : SqlProjection.ExpressionOrNull(string.IsNullOrWhiteSpace(uomRefColumn) ? null : "UL.NAME", "UOMNAME", "VARCHAR(20)");

        return "L.LOGICALREF AS LOGICALREF, L.ORDFICHEREF AS ORDFICHEREF, " +
               SqlProjection.ColumnOrNull("L", lineNoColumn, "LINENO", "SMALLINT") + ", " +
               "L.STOCKREF AS STOCKREF, ITM.CODE AS ITEMCODE, " +
               SqlProjection.ColumnOrNull("L", lineDescrColumn, "LINEDESCR", "VARCHAR(255)") + ", " +
               "L.AMOUNT AS AMOUNT, L.SHIPPEDAMOUNT AS SHIPPEDAMOUNT, " +
               uomExpression + ", L.PRICE AS PRICE, L.VAT AS VAT, " +
               SqlProjection.ColumnOrNull("L", closedColumn, "CLOSED", "SMALLINT") + ", " +
               "L.CANCELLED AS CANCELLED";
    }

    /// <summary>
    /// The L, ITM and UL aliases here are the ones LineSelectColumns refers to.
    /// </summary>
    public static string LineFromClause(int firmNumber, int periodNumber, string? uomRefColumn = null)
    {
        var clause = $"FROM {LobjectsTableNames.OrFLine(firmNumber, periodNumber)} L " +
                     $"LEFT OUTER JOIN {LobjectsTableNames.Items(firmNumber)} ITM " +
                     "ON ITM.LOGICALREF = L.STOCKREF";

        if (!string.IsNullOrWhiteSpace(uomRefColumn))
        {
            clause += $" LEFT OUTER JOIN {LobjectsTableNames.UnitSetL(firmNumber)} UL " +
                      $"ON UL.LOGICALREF = L.[{uomRefColumn.Replace("]", "]]")}]";
        }

        return clause;
    }

    /// <summary>
    /// Number and ArpCode fall back to empty strings and Date to DateOnly.MinValue, so a header row
    /// missing those values still yields an order instead of throwing.
    /// </summary>
    public static ErpSalesOrder FromHeaderRow(ErpRow row, IReadOnlyList<ErpSalesOrderLine> lines, ErpProvenance provenance)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(provenance);

        var order = new ErpSalesOrder
        {
            Number = AsString(row, "FICHENO") ?? string.Empty,
            DocumentNumber = AsString(row, "DOCODE"),
            Date = AsDateOnly(row, "DATE_") ?? DateOnly.MinValue,
            DeliveryDate = AsDateOnly(row, "SHIPDATE"),
            ArpCode = AsString(row, "ARPCODE") ?? string.Empty,
            Status = ParseStatus(row),
            CurrencyCode = AsString(row, "TRCURR"),
            ExchangeRate = AsDecimal(row, "REPORTRATE"),
            NetTotal = AsDecimal(row, "NETTOTAL"),
            GrandTotal = AsDecimal(row, "GROSSTOTAL"),
            Lines = lines,
            Provenance = provenance
        };

        // LOGICALREF is stored whenever present, even zero, while CLIENTREF below is stored only
        // when positive, so a zero client link produces no foreign-key extension.
        var logicalRef = AsLong(row, "LOGICALREF");
        if (logicalRef.HasValue)
        {
            order.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue
            {
                Name = "LOGICALREF",
                Kind = ErpFieldKind.Reference,
                Origin = ErpFieldOrigin.ProviderNative,
                Value = logicalRef.Value
            };
        }

        var clientRef = AsLong(row, "CLIENTREF");
        if (clientRef.HasValue && clientRef.Value > 0)
        {
            order.Extensions["LOBJECTS:CLIENTREF"] = new ErpFieldValue
            {
                Name = "CLIENTREF",
                Kind = ErpFieldKind.ForeignKey,
                Origin = ErpFieldOrigin.ProviderNative,
                Value = clientRef.Value,
                RefersTo = "CLCARDS"
            };
        }

        return order;
    }

    /// <summary>
    /// LINENO is narrowed to int with a plain cast, and a missing LINENO or AMOUNT becomes 0.
    /// </summary>
    public static ErpSalesOrderLine FromLineRow(ErpRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        var line = new ErpSalesOrderLine
        {
            LineNumber = (int)(AsLong(row, "LINENO") ?? 0),
            ItemCode = AsString(row, "ITEMCODE") ?? string.Empty,
            Description = AsString(row, "LINEDESCR"),
            Quantity = AsDecimal(row, "AMOUNT") ?? 0m,
            DeliveredQuantity = AsDecimal(row, "SHIPPEDAMOUNT"),
            UnitCode = AsString(row, "UOMNAME"),
            UnitPrice = AsDecimal(row, "PRICE"),
            VatRate = AsDecimal(row, "VAT"),
            LineStatus = ParseLineStatus(row)
        };

        var logicalRef = AsLong(row, "LOGICALREF");
        if (logicalRef.HasValue)
        {
            line.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue
            {
                Name = "LOGICALREF",
                Kind = ErpFieldKind.Reference,
                Origin = ErpFieldOrigin.ProviderNative,
                Value = logicalRef.Value
            };
        }

        var stockRef = AsLong(row, "STOCKREF");
        // As with CLIENTREF, a zero or negative STOCKREF is treated as no item link.
        if (stockRef.HasValue && stockRef.Value > 0)
        {
            line.Extensions["LOBJECTS:STOCKREF"] = new ErpFieldValue
            {
                Name = "STOCKREF",
                Kind = ErpFieldKind.ForeignKey,
                Origin = ErpFieldOrigin.ProviderNative,
                Value = stockRef.Value,
                RefersTo = "ITEMS"
            };
        }

        return line;
    }

    /// <summary>
    /// Each call stamps the current UTC time, so orders share a CapturedAt only if they share the
    /// returned object.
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
    /// A non-null STATUS decides alone: 1 gives Open, 2 Cancelled, 4 Closed, and any other value,
    /// say 3, gives Unknown. The CANCELLED and CLOSED flags are consulted only when STATUS is null,
    /// with cancellation checked first.
    /// </summary>
    public static ErpSalesOrderStatus ParseStatus(ErpRow row)
    {
        var statusRaw = AsLong(row, "STATUS");
        if (statusRaw.HasValue)
        {
            return statusRaw.Value switch
            {
                1L => ErpSalesOrderStatus.Open,
                2L => ErpSalesOrderStatus.Cancelled,
                4L => ErpSalesOrderStatus.Closed,
                _ => ErpSalesOrderStatus.Unknown
            };
        }

        if (AsLong(row, "CANCELLED") == 1L)
        {
            return ErpSalesOrderStatus.Cancelled;
        }

        if (AsLong(row, "CLOSED") == 1L)
        {
            return ErpSalesOrderStatus.Closed;
        }

        return ErpSalesOrderStatus.Open;
    }

    /// <summary>
    /// Cancellation outranks closing. With AMOUNT 10 and SHIPPEDAMOUNT 4 the line is
    /// PartiallyDelivered; with SHIPPEDAMOUNT 10 or 0 it stays Open, since a fully shipped line
    /// only reports Closed through its flag.
    /// </summary>
    public static ErpSalesOrderLineStatus ParseLineStatus(ErpRow row)
    {
        if (AsLong(row, "CANCELLED") == 1L)
        {
            return ErpSalesOrderLineStatus.Cancelled;
        }

        if (AsLong(row, "CLOSED") == 1L)
        {
            return ErpSalesOrderLineStatus.Closed;
        }

        var amount = AsDecimal(row, "AMOUNT") ?? 0m;
        var shippedAmount = AsDecimal(row, "SHIPPEDAMOUNT") ?? 0m;

        if (shippedAmount > 0m && shippedAmount < amount)
        {
            return ErpSalesOrderLineStatus.PartiallyDelivered;
        }

        return ErpSalesOrderLineStatus.Open;
    }

    /// <summary>
    /// Only FICHENO and DATE_ are always written; every other field is skipped when its value is
    /// null, leaving whatever the object already holds. order.Lines is not touched here, so lines
    /// must be added through AppendLineToLogo.
    /// </summary>
    public static void ApplyHeaderToLogo(dynamic dataObj, ErpSalesOrder order, long? clientRef)
    {
        ArgumentNullException.ThrowIfNull((object?)dataObj);
        ArgumentNullException.ThrowIfNull(order);

        LobjectsDataAccess.SetField(dataObj, "FICHENO", order.Number);
        
        if (order.DocumentNumber != null)
        {
            LobjectsDataAccess.SetField(dataObj, "DOCODE", order.DocumentNumber);
        }

        // Logo expects DateTime for date fields
        LobjectsDataAccess.SetField(dataObj, "DATE_", order.Date.ToDateTime(TimeOnly.MinValue));

        if (order.DeliveryDate.HasValue)
        {
            LobjectsDataAccess.SetField(dataObj, "SHIPDATE", order.DeliveryDate.Value.ToDateTime(TimeOnly.MinValue));
        }

        if (clientRef.HasValue && clientRef.Value > 0)
        {
            LobjectsDataAccess.SetField(dataObj, "CLIENTREF", clientRef.Value);
        }

        // An Unknown status maps to null, so STATUS is left unset rather than written as a guess.
        var logoStatus = MapStatusToInt(order.Status);
        if (logoStatus.HasValue)
        {
            LobjectsDataAccess.SetField(dataObj, "STATUS", logoStatus.Value);
        }

        if (order.CurrencyCode != null)
        {
            LobjectsDataAccess.SetField(dataObj, "TRCURR", order.CurrencyCode);
        }

        if (order.ExchangeRate.HasValue)
        {
            LobjectsDataAccess.SetField(dataObj, "REPORTRATE", order.ExchangeRate.Value);
        }
    }

    /// <summary>
    /// Every call appends a fresh detail line, so calling it twice for one model line duplicates
    /// it. The item is linked only through the caller's stockRef; ItemCode, LineNumber,
    /// DeliveredQuantity and LineStatus are not written.
    /// </summary>
    public static void AppendLineToLogo(dynamic dataObj, ErpSalesOrderLine line, long? stockRef)
    {
        ArgumentNullException.ThrowIfNull((object?)dataObj);
        ArgumentNullException.ThrowIfNull(line);

        var detailObj = LobjectsDataAccess.AppendNewLine(dataObj);
        
        if (stockRef.HasValue && stockRef.Value > 0)
        {
            LobjectsDataAccess.SetField(detailObj, "STOCKREF", stockRef.Value);
        }

        if (line.Description != null)
        {
            LobjectsDataAccess.SetField(detailObj, "LINEDESCR", line.Description);
        }

        // Quantity is written even when it is 0.
        LobjectsDataAccess.SetField(detailObj, "AMOUNT", line.Quantity);

        if (line.UnitCode != null)
        {
            LobjectsDataAccess.SetField(detailObj, "UOMNAME", line.UnitCode);
        }

        if (line.UnitPrice.HasValue)
        {
            LobjectsDataAccess.SetField(detailObj, "PRICE", line.UnitPrice.Value);
        }

        if (line.VatRate.HasValue)
        {
            LobjectsDataAccess.SetField(detailObj, "VAT", line.VatRate.Value);
        }
    }

    /// <summary>
    /// Inverse of the STATUS switch in ParseStatus, so 1, 2 and 4 survive a read-then-write round
    /// trip while Unknown does not.
    /// </summary>
    public static int? MapStatusToInt(ErpSalesOrderStatus status)
    {
        return status switch
        {
            ErpSalesOrderStatus.Open => 1,
            ErpSalesOrderStatus.Cancelled => 2,
            ErpSalesOrderStatus.Closed => 4,
            _ => null
        };
    }

    /// <summary>
    /// Trailing spaces are trimmed and an empty string becomes null; a string of only spaces, such
    /// as "   ", trims to an empty string rather than null.
    /// </summary>
    private static string? AsString(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var val) || val is null or DBNull)
        {
            return null;
        }

        if (val is string s)
        {
            return string.IsNullOrEmpty(s) ? null : s.TrimEnd();
        }
        var converted = Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture);
        return string.IsNullOrEmpty(converted) ? null : converted.TrimEnd();
    }

    /// <summary>
    /// Decimal and double values are truncated toward zero, so 3.9 gives 3 and -3.9 gives -3; a
    /// decimal beyond the long range throws OverflowException.
    /// </summary>
    private static long? AsLong(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var val) || val is null or DBNull)
        {
            return null;
        }
        return val switch
        {
            long l => l,
            int i => i,
            short s => s,
            byte b => b,
            decimal dec => (long)dec,
            double d => (long)d,
            _ => long.TryParse(Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var lv) ? lv : null
        };
    }

    /// <summary>
    /// A double that is NaN, infinite or outside the decimal range makes the cast throw
    /// OverflowException, and the double and float casts can round away low-order digits.
    /// </summary>
    private static decimal? AsDecimal(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var val) || val is null or DBNull)
        {
            return null;
        }
        return val switch
        {
            decimal d => d,
            double dbl => (decimal)dbl,
            float f => (decimal)f,
            long l => (decimal)l,
            int i => i,
            short s => s,
            byte b => b,
            _ => decimal.TryParse(Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var dv) ? dv : null
        };
    }

    /// <summary>
    /// A DateTimeOffset contributes its clock date as stored, not converted to UTC, and strings or
    /// other types yield null instead of being parsed.
    /// </summary>
    private static DateOnly? AsDateOnly(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var val) || val is null or DBNull)
        {
            return null;
        }
        return val switch
        {
            DateTime dt => DateOnly.FromDateTime(dt),
            DateTimeOffset dto => DateOnly.FromDateTime(dto.DateTime),
            DateOnly d => d,
            _ => null
        };
    }
}
