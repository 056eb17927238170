/*
 * Reads sales orders and a single bank voucher from the firm and period tables of the current
 * session by SQL through _logoSql. For sales orders, the code resolves a schema, builds a filtered
 * header query and buffers every header row. It then reads each order's lines and maps header and
 * lines into an ErpSalesOrder. For a bank voucher, it reads the header by reference, then the
 * voucher's lines with joined account and bank codes. It then counts the CLFLINE rows linked to
 * those lines and merges all of this into one result.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using ERP.Core;
using ERP.Core.Contracts;
using ERP.Core.Data;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;
using ERP.Shared.Contracts.Ipc;

namespace ERP.Providers.Lobjects;

internal sealed partial class LobjectsSession : IErpSession
{
    public async IAsyncEnumerable<ErpSalesOrder> QuerySalesOrdersAsync(ErpSalesOrderFilter filter, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(filter);
        EnsureSqlHelper();

        SalesOrderSchema schema = await ResolveSalesOrderSchemaAsync(Firm.Number, Period.Number, cancellationToken).ConfigureAwait(false);
        (string sql, IReadOnlyCollection<ErpSqlParameter> parameters) = BuildSalesOrderQuerySql(Firm.Number, Period.Number, filter, schema);
        var provenance = LobjectsSalesOrderMapper.BuildProvenance(_capabilities);
        // This is only an initial capacity, not a limit: Take 0 or less gives 100, Take 50 gives
        // 50, and Take 2000 gives 500.
        var headers = new List<ErpRow>(filter.Take <= 0 ? 100 : Math.Min(filter.Take, 500));

        // All header rows are collected before any line is read, so the header query has finished
        // before ReadSalesOrderLinesAsync starts its own queries.
        await foreach (ErpRow headerRecord in _logoSql.QueryAsync(sql, parameters, 30, null, cancellationToken).ConfigureAwait(false))
        {
            headers.Add(headerRecord);
        }

        foreach (ErpRow headerRecord in headers)
        {
            long headerRef = headerRecord.GetAs<long>("LOGICALREF");

            // Each header costs one extra line query, so N orders run N+1 queries in total.
            IReadOnlyList<ErpSalesOrderLine> lines = await ReadSalesOrderLinesAsync(headerRef, cancellationToken).ConfigureAwait(false);

            // The single provenance object built above is shared by every mapped order.
            yield return LobjectsSalesOrderMapper.FromHeaderRow(headerRecord, lines, provenance);
        }
    }

    public async Task<BankVoucherInfoResult> ReadBankVoucherAsync(long ficheRef, CancellationToken ct = default)
    {
        string ficheTable = LobjectsTableNames.BnFiche(Firm.Number, Period.Number);
        string bnflineTable = LobjectsTableNames.BnFLine(Firm.Number, Period.Number);
        string clflineTable = LobjectsTableNames.ClFLine(Firm.Number, Period.Number);
        // This one parameter array is reused by all three queries below, and each of them binds @r
        // to ficheRef.
        ErpSqlParameter[] parameters = [ErpSqlParameter.Of("@r", ficheRef, DbType.Int64)];

        BankVoucherInfoResult? header = null;
        await foreach (ErpRow row in _logoSql.QueryAsync($"SELECT LOGICALREF, FICHENO, DATE_, TRCODE, CANCELLED, CREDITTOT FROM {ficheTable} WHERE LOGICALREF = @r", parameters, 15, null, ct).ConfigureAwait(false))
        {
            // The query filters on LOGICALREF, so at most one row is expected; if more arrive, the
            // last row overwrites header.
            header = new BankVoucherInfoResult
            {
                Found = true,
                LogicalRef = L(row, "LOGICALREF"),
                Number = S(row, "FICHENO"),
                Date = row.TryGetValue("DATE_", out object? d) && d is DateTime dt ? DateOnly.FromDateTime(dt) : null,
                TrCode = (int)L(row, "TRCODE"),
                Cancelled = L(row, "CANCELLED") == 1L,
                CreditTotal = M(row, "CREDITTOT")
            };
        }

        // No matching fiche returns early, so the line and count queries never run.
        if (header is null)
        {
            return new BankVoucherInfoResult { Found = false };
        }

        var lines = new List<BankVoucherLineInfo>();
        string? bankCode = null;
        // The scalar subqueries take one CLFLINE row with MODULENR 7 linked to each bank line, and
        // they yield NULL when none exists.
        await foreach (ErpRow row in _logoSql.QueryAsync(
            $"""
SELECT L.LOGICALREF, L.TRANSTYPE, L.TRCODE, L.SIGN, L.AMOUNT, L.IBAN, L.TRANSDUEDATE, L.LINEEXP, L.DOCODE,
       CL.CODE AS ARPCODE, BA.CODE AS BANKCODE,
       (SELECT TOP 1 X.TRCODE FROM {clflineTable} X WHERE X.MODULENR = 7 AND X.SOURCEFREF = L.LOGICALREF) AS ARPTRCODE,
       (SELECT TOP 1 X.SIGN FROM {clflineTable} X WHERE X.MODULENR = 7 AND X.SOURCEFREF = L.LOGICALREF) AS ARPSIGN
FROM {bnflineTable} L
LEFT OUTER JOIN {LobjectsTableNames.ClCards(Firm.Number)} CL ON CL.LOGICALREF = L.CLIENTREF
LEFT OUTER JOIN {LobjectsTableNames.BankAcc(Firm.Number)} BA ON BA.LOGICALREF = L.BNACCREF
WHERE L.SOURCEFREF = @r ORDER BY L.LINENR, L.LOGICALREF
""", parameters, 15, null, ct).ConfigureAwait(false))
        {
            // With ??=, the first line in LINENR, LOGICALREF order that gives a non-null value
            // supplies the account code for the whole voucher.
            bankCode ??= S(row, "BANKCODE");
            lines.Add(new BankVoucherLineInfo
            {
                LogicalRef = L(row, "LOGICALREF"),
                ArpCode = S(row, "ARPCODE"),
                Amount = M(row, "AMOUNT"),
                TransType = (int)L(row, "TRANSTYPE"),
                TrCode = (int)L(row, "TRCODE"),
                Sign = (int)L(row, "SIGN"),
                Iban = S(row, "IBAN"),
                DueDate = row.TryGetValue("TRANSDUEDATE", out object? dd) && dd is DateTime tdt ? DateOnly.FromDateTime(tdt) : null,
                Description = S(row, "LINEEXP"),
                DocumentNumber = S(row, "DOCODE"),
                ArpTrCode = (int)L(row, "ARPTRCODE"),
                ArpSign = row.TryGetValue("ARPSIGN", out object? s) && s is not null and not DBNull
                    ? Convert.ToInt32(s, CultureInfo.InvariantCulture) : -1
            });
        }

        // This counts every linked CLFLINE row, so it can exceed the number of lines when one bank
        // line has several matches.
        int arpLineCount = await _logoSql.ExecuteScalarAsync<int>(
            $"SELECT COUNT(*) FROM {clflineTable} X WHERE X.MODULENR = 7 AND X.SOURCEFREF IN (SELECT LOGICALREF FROM {bnflineTable} WHERE SOURCEFREF = @r)",
            parameters, 15, ct).ConfigureAwait(false);

        // The with expression copies the header and adds the lines; a voucher with no lines yields
        // LineCount 0 and a null BankAccountCode.
        return header with { Lines = lines, LineCount = lines.Count, ArpLineCount = arpLineCount, BankAccountCode = bankCode };
    }
}
