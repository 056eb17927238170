using System.Collections.Concurrent;
using System.Threading.Channels;
using ERP.Core.Contracts;
using ERP.Core.Data;
using ERP.Core.Exceptions;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;
using ERP.Shared.Contracts.Ipc;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ERP.Providers.Lobjects;

internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    // --- (Fiş okuma) sorgu helper'ları ---

    // Liste filtrelerini doğrudan SQL WHERE parçasına çevirir.
    private static (string FromWhere, IReadOnlyCollection<ErpSqlParameter> Parameters) BuildSalesOrderQuerySql(int firmNumber, int periodNumber, ErpSalesOrderFilter filter, SalesOrderSchema schema)
    {
        var conditions = new List<string>(5);
        var parameters = new List<ErpSqlParameter>(5);

        if (!string.IsNullOrWhiteSpace(filter.NumberPrefix))
        {
            conditions.Add("O.FICHENO LIKE @numberPrefix");
            // The trailing "%" makes this a prefix match; a prefix that itself contains "%" or "_"
            // also acts as a wildcard.
            parameters.Add(ErpSqlParameter.Of("@numberPrefix", filter.NumberPrefix + "%", System.Data.DbType.AnsiString));
        }

        if (!string.IsNullOrWhiteSpace(filter.ArpCode))
        {
            conditions.Add("ARP.CODE = @arpCode");
            parameters.Add(ErpSqlParameter.Of("@arpCode", filter.ArpCode, System.Data.DbType.AnsiString));
        }

        if (filter.DateFrom is { } dateFrom)
        {
            conditions.Add("O.DATE_ >= @dateFrom");
            parameters.Add(ErpSqlParameter.Of("@dateFrom", dateFrom.ToDateTime(TimeOnly.MinValue), System.Data.DbType.Date));
        }

        if (filter.DateTo is { } dateTo)
        {
            conditions.Add("O.DATE_ <= @dateTo");
            // With DbType.Date the time part is dropped, so the whole DateTo day is included only
            // because the comparison is <=.
            parameters.Add(ErpSqlParameter.Of("@dateTo", dateTo.ToDateTime(TimeOnly.MaxValue), System.Data.DbType.Date));
        }

        // A status that the mapper cannot turn into an int adds no condition, so the list is not
        // filtered by status.
        if (filter.Status is { } status && LobjectsSalesOrderMapper.MapStatusToInt(status) is { } statusInt)
        {
            conditions.Add("O.STATUS = @status");
            parameters.Add(ErpSqlParameter.Of("@status", statusInt, System.Data.DbType.Int32));
        }

        // Every condition is joined with AND, so all given filters must match.
        var where = conditions.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", conditions);
        var take = filter.Take <= 0 ? 100 : filter.Take;
        var skip = filter.Skip < 0 ? 0 : filter.Skip;

        // Take defaults to 100 when zero or negative and a negative Skip becomes 0, so
        // OFFSET/FETCH never gets an invalid count. Both are ints and go straight into the SQL
        // text; user input reaches the query only through parameters.
        var fromWhere =
            $"SELECT {LobjectsSalesOrderMapper.HeaderSelectColumns(schema.ShipDate, schema.Closed)} " +
            LobjectsSalesOrderMapper.HeaderFromClause(firmNumber, periodNumber) +
            where + " " +
            "ORDER BY O.DATE_ DESC, O.FICHENO DESC " +
            $"OFFSET {skip} ROWS FETCH NEXT {take} ROWS ONLY";

        return (fromWhere, parameters);
    }

    // Aday kolon adlarından tabloda bulunan ilkini döndürür; sonuç cache'lenir.
    private async Task<string?> ResolveColumnAsync(string table, IReadOnlyList<string> candidates, CancellationToken cancellationToken)
    {
        // Anahtar, fiili table+aday-listesi olmalı ki farklı tablolarla çarpışmasın.
        var cacheKey = table + "|" + string.Join(",", candidates);
        if (_columnCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        EnsureSqlHelper();

        string? bulunan = null;
        // Candidates are checked in the given order and the first existing one wins, so put the
        // preferred name first.
        foreach (var aday in candidates)
        {
            if (await ColumnExistsAsync(table, aday, cancellationToken).ConfigureAwait(false))
            {
                bulunan = aday;
                break;
            }
        }

        // A miss is cached as null too, so a table lacking every candidate is not queried again on
        // later calls.
        _columnCache[cacheKey] = bulunan;
        return bulunan;
    }

    private async Task<bool> ColumnExistsAsync(string table, string column, CancellationToken cancellationToken)
    {
        // The "?" prefix keeps single-column entries apart from the "table|candidates" keys in the
        // same cache; a null value here means the column was checked and not found.
        var cacheKey = "?" + table + "." + column;
        if (_columnCache.TryGetValue(cacheKey, out var cached))
        {
            return cached is not null;
        }

        var exists = false;
        await foreach (var row in _logoSql!.QueryAsync(
                           "SELECT COL_LENGTH(@t, @c) AS L",
                           new[] { ErpSqlParameter.Of("@t", table, System.Data.DbType.AnsiString), ErpSqlParameter.Of("@c", column, System.Data.DbType.AnsiString) },
                           10,
                           null,
                           cancellationToken).ConfigureAwait(false))
        {
            // COL_LENGTH returns NULL when the table or column does not exist, so any non-null
            // length means the column is present.
            if (row.TryGetValue("L", out var len) && len is not null and not DBNull)
            {
                exists = true;
            }

            // The query yields one row, so the loop stops after reading it.
            break;
        }

        _columnCache[cacheKey] = exists ? column : null;
        return exists;
    }

    private static readonly string[] s_shorthandCandidates = new[] { "NUMBER", "FICHENO", "Number", "FicheNo", "DOC_NUMBER", "DocumentNumber", "DocCode", "DATE", "Date", "Time", "TYPE", "TrCode", "ARP_CODE", "CLIENTREF", "ArpRef", "MASTER_CODE", "ITEMREF", "STOCKREF", "Definition", "Description", "GENEXP", "Lines", "TRANSACTIONS", "TOTAL_NET", "TOTAL_GROSS", "NetTotal", "GrossTotal", "Currency", "CURR_RATE", "REPORTRATE", "TRCURR", "STATUS", "LogicalRef" };

    private static readonly string[] s_readByRefCandidates = new[] { "Read", "ReadByLogicalRef", "LoadByLogicalRef", "Load" };

    private static readonly string[] s_xmlStringExportCandidates = new[] { "ExportToXMLString", "exportXMLtostring", "ExportXMLToString", "ExportXMLString", "ToXMLString", "ExportXML" };

    private static readonly string[] s_xmlFileExportCandidates = new[] { "ExportToXML", "ExportXML" };

    private static readonly string[] s_lineShorthandCandidates = new[] { "TYPE", "TRCODE", "MASTER_CODE", "ITEMCODE", "STOCKCODE", "UNIT_CODE", "UOMNAME", "QUANTITY", "AMOUNT", "PRICE", "VAT_RATE", "VAT", "TOTAL", "DESCRIPTION", "LINEDESCR", "DEBIT", "CREDIT", "LINENUM", "LINENO", "ARP_CODE" };

    private static readonly string[] HeaderProjectXml = new[] { "PROJECT_CODE" };

    /// <summary>
    /// These helpers return empty change arrays rather than null, so callers can enumerate Changes
    /// on failure too.
    /// </summary>
    internal static CardPatchResult FailedCardPatch(string message)
        => new() { Success = false, Changes = Array.Empty<CardFieldChange>(), ErrorMessage = message };

    internal static DispatchInvoiceCreateResult FailedDispatchInvoiceCreate(string message)
        => new() { Success = false, ErrorMessage = message };

    internal static InvoiceLinePatchResult FailedInvoiceLinePatch(string message)
        => new() { Success = false, Changes = Array.Empty<InvoiceLineFieldChange>(), ErrorMessage = message };

    private sealed record ArapSchema(
        string HeaderTime,
        string HeaderGenExp,
        string LineParentRef,
        string LineNo,
        string LineAuxCode,
        string LineDebit);

    private sealed record GlVoucherSchema(
        string HeaderTime,
        string TotalDebit,
        string TotalCredit,
        string LineFicheRef);

    private sealed record SalesInvoiceSchema(
        string HeaderTime,
        string CurrSelDetails,
        string TrCurrRate,
        string LineNo,
        string LineDescr,
        string LineUomName,
        string LineUomRef);

#if false // SalesOrderSchema ikinci kopya; kullanilan: LobjectsSession.SalesOrderSchema.cs
    private sealed partial record SalesOrderSchema(
        string ShipDate,
        string Closed,
        string LineNo,
        string LineDescr,
        string LineUomName,
        string LineUomRef,
        string LineClosed);
#endif
}
