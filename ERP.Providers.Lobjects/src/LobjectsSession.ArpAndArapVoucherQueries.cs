using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ERP.Core.Contracts;
using ERP.Core.Models;
using ERP.Core.Models.Entities;

namespace ERP.Providers.Lobjects;

internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    public async IAsyncEnumerable<ErpArp> QueryArpsAsync(
        ErpArpFilter filter,
        CancellationToken cancellationToken = default)
    {
        // Checks run before any await, but as an async iterator they only fire when enumeration
        // starts.
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(filter);
        EnsureSqlHelper();

        // The identity column is resolved before the SQL is built because the query text depends
        // on it.
        var identityColumn = await ResolveArpIdentityColumnAsync(Firm.Number, cancellationToken).ConfigureAwait(false);
        var (sql, parameters) = BuildArpQuerySql(Firm.Number, filter, identityColumn);

        // Provenance objesi tüm satırlar arasında paylaşılır.
        var provenance = Mapping.LobjectsArpMapper.BuildProvenance(_capabilities);

        await foreach (var row in _logoSql.QueryAsync(
            sql,
            parameters,
            commandTimeoutSeconds: 30,
            onMessage: null,
            cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            yield return Mapping.LobjectsArpMapper.FromRow(row, provenance);
        }
    }

    public async IAsyncEnumerable<ErpArapVoucher> QueryArapVouchersAsync(
        ErpArapVoucherFilter filter,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(filter);
        EnsureSqlHelper();

        // The schema is resolved per firm and period before the query is built, since the voucher
        // SQL depends on it.
        var schema = await ResolveArapSchemaAsync(Firm.Number, Period.Number, cancellationToken).ConfigureAwait(false);
        var (sql, parameters) = BuildArapVoucherQuerySql(Firm.Number, Period.Number, filter, schema);

        var provenance = Mapping.LobjectsArapVoucherMapper.BuildProvenance(_capabilities);
        // Başlık satırları önce tamamen okunur; ardından her fiş için
        // satırlar (LOGICALREF ile) ayrı sorguyla yüklenir.
        var headerRows = new List<ErpRow>(filter.Take <= 0 ? 100 : Math.Min(filter.Take, 500));

        await foreach (var row in _logoSql.QueryAsync(
            sql,
            parameters,
            commandTimeoutSeconds: 30,
            onMessage: null,
            cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            headerRows.Add(row);
        }

        // Headers are fully buffered before any line query runs, so the header reader is closed
        // before each per-voucher lines query opens. Streaming the lines inside the header loop
        // would need a second open reader on the same connection.
        foreach (var headerRow in headerRows)
        {
            var id = headerRow.GetAs<long>("LOGICALREF");
            var lines = await ReadArapVoucherLinesAsync(id, cancellationToken).ConfigureAwait(false);
            yield return Mapping.LobjectsArapVoucherMapper.FromHeaderRow(headerRow, lines, provenance);
        }
    }

#if false // GetGlAccountsAsync ikinci kopya; kullanilan: LobjectsSession.GlQueries.cs QueryGlAccountsAsync
    public async IAsyncEnumerable<ErpGlAccount> GetGlAccountsAsync(
        ErpGlAccountFilter filter,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(filter);
        EnsureSqlHelper();

        var firmNumber = Firm.Number;
        var (sql, parameters) = BuildGlAccountsQuerySql(firmNumber, filter);

        // Only the firm number selects GL accounts; the period number is recorded in provenance
        // alone.
        var provenance = Mapping.LobjectsGlAccountMapper.BuildProvenance(_capabilities, Period.Number);

        await foreach (var row in _logoSql.QueryAsync(
            sql,
            parameters,
            commandTimeoutSeconds: 30,
            onMessage: null,
            cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            yield return Mapping.LobjectsGlAccountMapper.FromRow(row, provenance);
        }
    }
#endif
}
