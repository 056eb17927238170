/*
 * Streams item and sales-invoice rows from the ERP database for the session's firm, and for
 * invoices its period. Each query checks the session, probes the schema, builds SQL with
 * parameters and one provenance value, then maps every row. Invoice headers are buffered first,
 * and each is then paired with its separately read lines.
 */
using System.Runtime.CompilerServices;
using ERP.Core.Contracts;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;

namespace ERP.Providers.Lobjects;

/// <summary>
/// Logo Object / Logo-native reader client implementation.
/// </summary>
internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    /// <summary>
    /// Asynchronously streams ERP item rows matching the supplied filter.
    /// </summary>
    public async IAsyncEnumerable<ErpItem> QueryItemsAsync(
        ErpItemFilter filter,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // As an async iterator, these checks run only on the first MoveNextAsync, not when the
        // method is called.
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(filter);
        EnsureSqlHelper();

        // The flag is passed to the SQL builder, so the item query's shape depends on what this
        // probe finds.
        var hasAuxilCode = await ItemsHaveAuxilCodeAsync(Firm.Number, cancellationToken).ConfigureAwait(false);
        var (sql, parameters) = BuildItemQuerySql(Firm.Number, filter, hasAuxilCode);
        var provenance = LobjectsItemMapper.BuildProvenance(_capabilities);

        await foreach (var row in _logoSql.QueryAsync(sql, parameters, 30, null, cancellationToken).ConfigureAwait(false))
        {
            yield return LobjectsItemMapper.FromRow(row, provenance);
        }
    }

    /// <summary>
    /// Streams sales invoices matching the supplied filter, each with its lines.
    /// </summary>
    public async IAsyncEnumerable<ErpSalesInvoice> QuerySalesInvoicesAsync(
        ErpSalesInvoiceFilter filter,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(filter);
        EnsureSqlHelper();

        var schema = await ResolveSalesInvoiceSchemaAsync(Firm.Number, Period.Number, cancellationToken).ConfigureAwait(false);
        var (sql, parameters) = BuildSalesInvoiceQuerySql(Firm.Number, Period.Number, filter, schema);
        var provenance = LobjectsSalesInvoiceMapper.BuildProvenance(_capabilities);

        // This is only a capacity hint: Take 0 or less gives 100, Take 5000 gives 1000, and the
        // list still grows past it.
        var headers = new List<ErpRow>(Math.Min(filter.Take <= 0 ? 100 : filter.Take, 1000));
        // The header query is read to its end before any line query starts.
        await foreach (var row in _logoSql.QueryAsync(sql, parameters, 30, null, cancellationToken).ConfigureAwait(false))
        {
            headers.Add(row);
        }

        foreach (var header in headers)
        {
            // The header's LOGICALREF is the key used to fetch that invoice's lines.
            var invoiceRef = header.GetAs<long>("LOGICALREF");
            var lines = await ReadInvoiceLinesAsync(invoiceRef, cancellationToken).ConfigureAwait(false);
            yield return LobjectsSalesInvoiceMapper.FromHeaderRow(header, lines, provenance);
        }
    }
}
