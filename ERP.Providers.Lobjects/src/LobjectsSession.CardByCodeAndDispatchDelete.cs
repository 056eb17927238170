using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using ERP.Core.Contracts;
using ERP.Core.Data;
using ERP.Core.Exceptions;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;
using ERP.Shared.Contracts.Ipc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ERP.Providers.Lobjects;

internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    public async Task<ErpResult<ErpArp>> GetArpByCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        EnsureSqlHelper();

        // The identity column is resolved per firm before the query is built, because the selected
        // column list depends on it.
        var identityColumn = await ResolveArpIdentityColumnAsync(Firm.Number, cancellationToken).ConfigureAwait(false);

        var sql = $"SELECT {LobjectsArpMapper.SqlSelectColumns(identityColumn)} {LobjectsArpMapper.SqlFromClause(Firm.Number)} "
            + "WHERE ARP.CODE = @code";

        var provenance = LobjectsArpMapper.BuildProvenance(_capabilities);
        // The first returned row is mapped and returned; any further rows with the same code are
        // ignored.
        await foreach (var row in _logoSql.QueryAsync(
            sql,
            [ErpSqlParameter.Of("@code", code, DbType.AnsiString)],
            15,
            cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            return ErpResult<ErpArp>.Ok(LobjectsArpMapper.FromRow(row, provenance));
        }

        // Reaching here means the query returned no rows, which is reported as a failed result
        // instead of an exception.
        return ErpResult<ErpArp>.Fail($"ARP bulunamadi: code='{code}' firm={Firm.Number}");
    }

    public async Task<ErpResult<ErpGlAccount>> GetGlAccountByCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        EnsureSqlHelper();

        var currencyColumn = await ResolveGlAccountCurrencyColumnAsync(Firm.Number, cancellationToken).ConfigureAwait(false);

        var sql = $"SELECT {LobjectsGlAccountMapper.SqlSelectColumns(currencyColumn)} {LobjectsGlAccountMapper.SqlFromClause(Firm.Number)} "
            + "WHERE ACC.CODE = @code";

        var provenance = LobjectsGlAccountMapper.BuildProvenance(_capabilities);
        await foreach (var row in _logoSql.QueryAsync(
            sql,
            [ErpSqlParameter.Of("@code", code, DbType.AnsiString)],
            15,
            cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            return ErpResult<ErpGlAccount>.Ok(LobjectsGlAccountMapper.FromRow(row, provenance));
        }

        return ErpResult<ErpGlAccount>.Fail($"GLAccount bulunamadi: code='{code}' firm={Firm.Number}");
    }

#if false // GetItemByCodeAsync ikinci kopya; kullanilan: LobjectsSession.ItemReads.cs
    public async Task<ErpResult<ErpItem>> GetItemByCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        EnsureSqlHelper();

        // Whether the manufacturer-code column exists decides the select list, so it is checked
        // before composing the SQL.
        var manufacturerCode = await IsManufacturerCodeAvailableAsync(Firm.Number, cancellationToken).ConfigureAwait(false);

        var sql = $"""
            SELECT {LobjectsItemMapper.SqlSelectColumns(manufacturerCodeAvailable: manufacturerCode)}
              {LobjectsItemMapper.SqlFromClause(Firm.Number)}
            WHERE ITEMS.CODE = @code
            """;

        var provenance = LobjectsItemMapper.BuildProvenance(_capabilities);
        await foreach (var row in _logoSql.QueryAsync(
            sql,
            [ErpSqlParameter.Of("@code", code, DbType.AnsiString)],
            15,
            cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            return ErpResult<ErpItem>.Ok(LobjectsItemMapper.FromRow(row, provenance));
        }

        return ErpResult<ErpItem>.Fail($"Item bulunamadi: code='{code}' firm={Firm.Number}");
    }
#endif

    // === write ===

    public async Task<DispatchDeleteResult> DeleteDispatchAsync(DispatchDeleteRequest request, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);
        EnsureSqlHelper();

        string kind;
        try
        {
            // An unknown kind surfaces as ArgumentException; it is turned into a failed result
            // instead of propagating to the caller.
            kind = LobjectsDispatchInvoice.Kind(request.Kind);
        }
        catch (ArgumentException ex)
        {
            return new DispatchDeleteResult { Success = false, ErrorMessage = ex.Message };
        }

        // Only the first dispatch read for the reference is used; an empty list means the note
        // does not exist.
        var existing = await ReadDispatchesAsync(new RefKey<long>(request.LogicalRef), cancellationToken).ConfigureAwait(false);
        var targetDispatch = existing.Count > 0 ? existing[0] : null;
        if (targetDispatch is null)
        {
            return new DispatchDeleteResult { Success = false, ErrorMessage = $"Irsaliye ref {request.LogicalRef} bulunamadi." };
        }
        // A note counts as invoiced when either the billed flag is set or an invoice reference is
        // present, and deletion is refused in both cases before any ERP object is touched.
        if (targetDispatch.Billed || targetDispatch.InvoiceRef > 0)
        {
            return new DispatchDeleteResult { Success = false, ErrorMessage = $"Irsaliye {targetDispatch.Number} faturali (fatura ref {targetDispatch.InvoiceRef}) — once fatura geri alinmali." };
        }
        // The stored transaction code must belong to the set for the requested kind, so a request
        // cannot delete a note of another type under the same logical reference.
        if (!LobjectsDispatchInvoice.TrCodes(kind).Contains(targetDispatch.TrCode))
        {
            return new DispatchDeleteResult { Success = false, ErrorMessage = $"Irsaliye turu ({targetDispatch.TrCode}) istenen turle ({kind}) uyusmuyor." };
        }

        var dataType = LobjectsDispatchInvoice.DispatchDataObjectType(kind);
        try
        {
            // All object-interface work runs on the single STA worker; creating the data object,
            // reading and deleting must stay inside this one delegate.
            await _sta.Submit($"lobjects.dispatch.delete[{request.LogicalRef}]", () =>
            {
                dynamic document = _unity.NewDataObject(dataType);
                try
                {
                    // Read must succeed before Delete, otherwise Delete would act on an empty
                    // document; a failure is raised as ErpProviderException so the catch below
                    // reports it as a result.
                    ComCrudHelper.ReadDeletePost(_unity, document, request.LogicalRef, $"dispatch.delete ref={request.LogicalRef}");
                }
                finally
                {
                    ComCrudHelper.ReleaseSilently(document);
                }
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (ErpProviderException ex)
        {
            return new DispatchDeleteResult { Success = false, ErrorMessage = ex.Message };
        }

        // Success from Delete is not taken on trust: the header row is counted again in the firm
        // and period table, and only a count of zero is reported as success.
        var verifySql = "SELECT COUNT(*) FROM " + LobjectsTableNames.StFiche(Firm.Number, Period.Number) + " WHERE LOGICALREF = @r";
        var revalidate = await _logoSql.ExecuteScalarAsync<int>(
            verifySql,
            new[] { ErpSqlParameter.Of("@r", request.LogicalRef, DbType.Int64) },
            10,
            cancellationToken).ConfigureAwait(false);

        return revalidate == 0
            ? new DispatchDeleteResult { Success = true }
            : new DispatchDeleteResult
            {
                Success = false,
                ErrorMessage = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Delete basarili dondu ama irsaliye ref {request.LogicalRef} hala var."),
            };
    }
}
