/*
 * Deletes or cancels a GL voucher by its number, checks that the accounts named on a voucher's
 * lines exist, reads a voucher's lines, and builds the filtered, paged SQL for a voucher header
 * query; it also exposes the dry-run and applying entry points for invoice line patches. Delete
 * and cancel first resolve the voucher's LOGICALREF through `_logoSql` and return a failed result
 * if no row matches. Only then do they queue work on `_sta`, which creates a data object from
 * `_unity`, acts on it and releases it in a `finally`. `EnsureSqlHelper` runs before any lookup
 * because the lookups dereference `_logoSql` with `!`.
 */
using System.Data;
using System.Threading.Channels;
using ERP.Core.Contracts;
using ERP.Core.Data;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;
using ERP.Providers.Lobjects.Worker;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using ERP.Shared.Contracts.Ipc;

namespace ERP.Providers.Lobjects;

internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    /// <summary>
    /// Returns `ErpResultKind.Deleted` only after the queued work has been awaited, so an exception
    /// thrown inside that work reaches the caller instead of a success result.
    /// </summary>
    public async Task<ErpResult> DeleteGlVoucherAsync(string number, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(number);

        EnsureSqlHelper();
        // The number is resolved to a reference before the queued work is created, so an unknown
        // number is reported as a failed result and nothing is queued.
        long? existingRef = await LookupGlVoucherLogicalRefAsync(number, cancellationToken).ConfigureAwait(false);
        if (existingRef is null)
        {
            return ErpResult.Fail($"GLVoucher bulunamadi: number='{number}' firm={Firm.Number} period={Period.Number}");
        }

        await _sta.Submit($"lobjects.gl_voucher.delete[{number}]", () =>
        {
            dynamic unity = _unity;
            dynamic? data = unity.NewDataObject(GlVoucherDataType);
            try
            {
                // The reference captured from the SQL lookup is the key that `ReadDeletePost` is
                // given, and the text argument labels this voucher by its number.
                ComCrudHelper.ReadDeletePost(_unity, data, existingRef.Value,
                    $"gl_voucher number='{number}'");
            }
            finally
            {
                // The data object is released even when the helper throws, so a failed delete does
                // not keep it alive.
                ComCrudHelper.ReleaseSilently(data);
            }
        }, cancellationToken).ConfigureAwait(false);

        return ErpResult.Ok(ErpResultKind.Deleted);
    }

    /// <summary>
    /// Cancelling updates the voucher instead of removing it: the record is read for update,
    /// `CANCELLED` is set to 1, and the record is written back through `InsertOrUpdateThenPost`.
    /// </summary>
    public async Task<ErpResult> CancelGlVoucherAsync(string number, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(number);

        EnsureSqlHelper();
        long? existingRef = await LookupGlVoucherLogicalRefAsync(number, cancellationToken).ConfigureAwait(false);
        if (existingRef is null)
        {
            return ErpResult.Fail($"GLVoucher bulunamadi: number='{number}' firm={Firm.Number} period={Period.Number}");
        }

        await _sta.Submit($"lobjects.gl_voucher.cancel[{number}]", () =>
        {
            dynamic unity = _unity;
            dynamic? data = unity.NewDataObject(GlVoucherDataType);
            try
            {
                ComCrudHelper.ReadForUpdate(_unity, data, existingRef.Value,
                    $"gl_voucher number='{number}'");
                // Only the `CANCELLED` field is changed; every other value comes from the record
                // loaded by `ReadForUpdate` just above.
                LobjectsDataAccess.SetShorthand(data, "CANCELLED", 1);
                ComCrudHelper.InsertOrUpdateThenPost(_unity, data, true,
                    $"gl_voucher cancel number='{number}'");
            }
            finally
            {
                ComCrudHelper.ReleaseSilently(data);
            }
        }, cancellationToken).ConfigureAwait(false);

        return ErpResult.Ok(ErpResultKind.Cancelled);
    }

    /// <summary>
    /// Returns null when every account exists and a failed result for the first account that is
    /// missing, so callers treat null as "valid". Codes are compared case-insensitively, so lines
    /// with "600" and "600" again cause one lookup, not two.
    /// </summary>
    private async Task<ErpResult<ErpGlVoucher>?> ValidateGlAccountsExistAsync(ErpGlVoucher voucher, CancellationToken cancellationToken)
    {
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < voucher.Lines.Count; i++)
        {
            string code = voucher.Lines[i].AccountCode;
            // A repeated code is skipped. The error's line number and `Lines[i]` index therefore
            // always refer to the first line that used the code.
            if (!seen.Add(code))
            {
                continue;
            }

            long? accRef = await LookupGlAccountLogicalRefAsync(code, cancellationToken).ConfigureAwait(false);
            if (accRef is null)
            {
                return ErpResult<ErpGlVoucher>.Fail(
                    $"Hesap bulunamadi: '{code}' (satir #{voucher.Lines[i].LineNumber}).",
                    [
                        new ErpValidationError
                        {
                            Code = "gl_account_missing",
                            Message = "Muhasebe hesabi yok: " + code,
                            FieldName = $"Lines[{i}].AccountCode",
                        },
                    ]);
            }
        }

        return null;
    }

    private async Task<long?> LookupGlVoucherLogicalRefAsync(string number, CancellationToken cancellationToken)
    {
        // The voucher number is bound as an ANSI string parameter, so it is never spliced into the
        // SQL. `TOP 1` returns at most one reference, and the result is null when no row matches.
        string sql = $"SELECT TOP 1 LOGICALREF FROM {LobjectsTableNames.EmFiche(Firm.Number, Period.Number)} WHERE FICHENO = @no";
        return await _logoSql!.ExecuteScalarAsync<long?>(
            sql,
            [ErpSqlParameter.Of("@no", number, DbType.AnsiString)],
            10,
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the lines of one voucher in `LINENO_` order, each mapped by
    /// `LobjectsGlVoucherMapper.FromLineRow`.
    /// </summary>
    private async Task<IReadOnlyList<ErpGlVoucherLine>> ReadGlVoucherLinesAsync(long ficheRef, CancellationToken cancellationToken)
    {
        // A non-positive reference returns an empty list without touching the database.
        if (ficheRef <= 0)
        {
            return [];
        }

        GlVoucherSchema schema = await ResolveGlVoucherSchemaAsync(Firm.Number, Period.Number, cancellationToken).ConfigureAwait(false);
        // If the schema gives no column that links a line to its voucher, the lines cannot be
        // filtered, so an empty list is returned.
        if (string.IsNullOrWhiteSpace(schema.LineFicheRef))
        {
            return [];
        }

        // The link column name from the schema is placed inside brackets in the SQL text, while
        // the voucher reference itself is passed as the `@fRef` parameter.
        string sql = $"SELECT {LobjectsGlVoucherMapper.LineSelectColumns(schema.LineFicheRef)} {LobjectsGlVoucherMapper.LineFromClause(Firm.Number, Period.Number)} " +
                     $"WHERE L.[{schema.LineFicheRef}] = @fRef ORDER BY L.LINENO_";

        List<ErpGlVoucherLine> lines = new(4);
        await foreach (ErpRow row in _logoSql!.QueryAsync(
                           sql,
                           [ErpSqlParameter.Of("@fRef", ficheRef, DbType.Int64)],
                           15,
                           cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            lines.Add(LobjectsGlVoucherMapper.FromLineRow(row));
        }

        return lines;
    }

    private static (string Sql, IReadOnlyCollection<ErpSqlParameter> Parameters) BuildGlVoucherQuerySql(
        int firmNumber,
        int periodNumber,
        ErpGlVoucherFilter filter,
        GlVoucherSchema schema)
    {
        List<string> where = new(5);
        List<ErpSqlParameter> parameters = new(5);

        // Each filter that is set adds one condition and its parameter, and the conditions are
        // joined with AND. A prefix of "GL" becomes the pattern "GL%".
        if (!string.IsNullOrWhiteSpace(filter.NumberPrefix))
        {
            where.Add("F.FICHENO LIKE @numberPrefix");
            parameters.Add(ErpSqlParameter.Of("@numberPrefix", filter.NumberPrefix + "%", DbType.AnsiString));
        }

        // When the schema has no line link column, an account filter is ignored and is not applied
        // at all.
        if (!string.IsNullOrWhiteSpace(filter.AccountCode) && !string.IsNullOrWhiteSpace(schema.LineFicheRef))
        {
            where.Add($"EXISTS (SELECT 1 FROM {LobjectsTableNames.EmFLine(firmNumber, periodNumber)} XL " +
                      $"INNER JOIN {LobjectsTableNames.EMuhAcc(firmNumber)} XACC ON XACC.LOGICALREF = XL.ACCOUNTREF " +
                      $"WHERE XL.[{schema.LineFicheRef}] = F.LOGICALREF AND XACC.CODE = @accountCode)");
            parameters.Add(ErpSqlParameter.Of("@accountCode", filter.AccountCode, DbType.AnsiString));
        }

        if (filter.DateFrom is { } from)
        {
            where.Add("F.DATE_ >= @dateFrom");
            // `DateFrom` starts at midnight, and `DateTo` below is extended to
            // `TimeOnly.MaxValue`, so the last day is included.
            parameters.Add(ErpSqlParameter.Of("@dateFrom", from.ToDateTime(TimeOnly.MinValue), DbType.Date));
        }

        if (filter.DateTo is { } to)
        {
            where.Add("F.DATE_ <= @dateTo");
            parameters.Add(ErpSqlParameter.Of("@dateTo", to.ToDateTime(TimeOnly.MaxValue), DbType.Date));
        }

        if (filter.Type is { } t)
        {
            where.Add("F.TRCODE = @trcode");
            parameters.Add(ErpSqlParameter.Of("@trcode", LobjectsGlVoucherMapper.MapTypeToTrcode(t), DbType.Int32));
        }

        string whereClause = where.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", where);
        // Paging is clamped. For example, Take=0 and Skip=-5 give "OFFSET 0 ROWS FETCH NEXT 100
        // ROWS ONLY", and the clamped integers are written straight into the SQL.
        int take = filter.Take <= 0 ? 100 : filter.Take;
        int skip = filter.Skip < 0 ? 0 : filter.Skip;

        // Vouchers are sorted by date and then by number, both newest first, so the order between
        // pages stays fixed.
        string sql = $"SELECT {LobjectsGlVoucherMapper.HeaderSelectColumns(schema.HeaderTime, schema.TotalDebit, schema.TotalCredit)} {LobjectsGlVoucherMapper.HeaderFromClause(firmNumber, periodNumber)}{whereClause} " +
                     $"ORDER BY F.DATE_ DESC, F.FICHENO DESC " +
                     $"OFFSET {skip} ROWS FETCH NEXT {take} ROWS ONLY";

        return (sql, parameters);
    }

    /// <summary>
    /// This is a dry run: the patch is computed with `dryRun: true` but not applied.
    /// </summary>
    public Task<InvoiceLinePatchResult> DiffInvoiceLinesAsync(InvoiceLinePatchRequest request, CancellationToken cancellationToken)
    {
        return PatchInvoiceLinesAsync(request, dryRun: true, isRevert: false, cancellationToken);
    }

    /// <summary>
    /// The same patch path as the diff, but with `dryRun: false`, so the changes are applied.
    /// </summary>
    public Task<InvoiceLinePatchResult> UpdateInvoiceLinesAsync(InvoiceLinePatchRequest request, CancellationToken cancellationToken)
    {
        return PatchInvoiceLinesAsync(request, dryRun: false, isRevert: false, cancellationToken);
    }
}
