using System.Data.Common;
using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;
using ERP.Core.Contracts;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;

namespace ERP.Providers.Lobjects;

// ---- internal session class ----

internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    // ---- GL Accounts ----

    public async IAsyncEnumerable<ErpGlAccount> QueryGlAccountsAsync(
        ErpGlAccountFilter filter,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Checks run when enumeration starts, not when the method is called, because this is an
        // async iterator.
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(filter);
        EnsureSqlHelper();

        // The currency column is resolved per call before the SQL is built, because the account
        // query text depends on which column this firm's schema has.
        var currencyColumn = await ResolveGlAccountCurrencyColumnAsync(Firm.Number, cancellationToken).ConfigureAwait(false);
        var (sql, parameters) = BuildGlAccountQuerySql(Firm.Number, filter, currencyColumn);

        // Provenance is built once per enumeration and shared by every mapped record.
        var provenance = LobjectsGlAccountMapper.BuildProvenance(_capabilities);

        await foreach (var row in _logoSql
            .QueryAsync(sql, parameters, commandTimeoutSeconds: 30, cancellationToken: cancellationToken)
            .ConfigureAwait(false))
        {
            yield return LobjectsGlAccountMapper.FromRow(row, provenance);
        }
    }

    // ---- GL Vouchers ----

    public async IAsyncEnumerable<ErpGlVoucher> QueryGlVouchersAsync(
        ErpGlVoucherFilter filter,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(filter);
        EnsureSqlHelper();

        // The voucher schema is resolved for this firm and period before building the query, since
        // both the header SQL and the mapping depend on it.
        var schema = await ResolveGlVoucherSchemaAsync(Firm.Number, Period.Number, cancellationToken).ConfigureAwait(false);
        var (sql, parameters) = BuildGlVoucherQuerySql(Firm.Number, Period.Number, filter, schema);

        var provenance = LobjectsGlVoucherMapper.BuildProvenance(_capabilities);

        // Materialize the full result set before reading lines; running a
        // second command while a reader is still open fails with
        // "There is already an open DataReader".
        var rows = new List<Core.Models.ErpRow>(filter.Take <= 0 ? 100 : Math.Min(filter.Take, 500));
        // Every header row is buffered here, so memory grows with the result size; the initial
        // capacity is only a hint (Take <= 0 gives 100, larger Take is capped at 500) and does not
        // limit how many rows are read.
        await foreach (var row in _logoSql
            .QueryAsync(sql, parameters, commandTimeoutSeconds: 30, cancellationToken: cancellationToken)
            .ConfigureAwait(false))
        {
            rows.Add(row);
        }

        foreach (var row in rows)
        {
            var logicalRef = row.GetAs<long>("LOGICALREF");

            // One extra query per voucher header, run in header order, so each yielded voucher
            // already holds its complete line list.
            var lines = await ReadGlVoucherLinesAsync(logicalRef, cancellationToken).ConfigureAwait(false);
            yield return LobjectsGlVoucherMapper.FromHeaderRow(row, lines, provenance);
        }
    }

    // ---- Items ----

#if false // ListItemsAsync ikinci kopya (AUXIL_CODE denetimi yok); kullanilan: LobjectsSession.ItemAndSalesInvoiceQueries.cs QueryItemsAsync
    public async IAsyncEnumerable<ErpItem> ListItemsAsync(
        ErpItemFilter filter,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(filter);
        EnsureSqlHelper();

        var (sql, parameters) = BuildItemQuerySql(Firm.Number, filter);
        var provenance = LobjectsItemMapper.BuildProvenance(_capabilities);

        await foreach (var row in _logoSql
            .QueryAsync(sql, parameters, commandTimeoutSeconds: 30, cancellationToken: cancellationToken)
            .ConfigureAwait(false))
        {
            yield return LobjectsItemMapper.FromRow(row, provenance);
        }
    }
#endif
}
