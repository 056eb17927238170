using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ERP.Core.Data;
using ERP.Core.Models.Entities;
using ERP.Core.Contracts;
using ERP.Core.Models;
using ERP.Providers.Lobjects.Mapping;

namespace ERP.Providers.Lobjects;

internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    private async Task<int> CountGlAccountChildrenAsync(string code, CancellationToken cancellationToken)
    {
        // Children are matched by the prefix "code." plus anything after it. For example, "120"
        // counts "120.01" and "120.01.005" but not "120" itself or "1201". Any LIKE wildcards
        // inside code are not escaped.
        var sql = "SELECT COUNT(*) FROM " + LobjectsTableNames.EMuhAcc(Firm.Number) + " WHERE CODE LIKE @childPrefix";
        var count = await _logoSql!.ExecuteScalarAsync<int?>(
            sql,
            new[] { ErpSqlParameter.Of("@childPrefix", code + ".%", DbType.AnsiString) },
            10,
            cancellationToken).ConfigureAwait(false);
        // A null scalar counts as zero children.
        return count.GetValueOrDefault();
    }

    private static (string Sql, IReadOnlyCollection<ErpSqlParameter> Parameters) BuildGlAccountQuerySql(
        int firmNumber,
        ErpGlAccountFilter filter,
        string currencyColumn)
    {
        var where = new List<string>(4);
        var parameters = new List<ErpSqlParameter>(4);

        if (!string.IsNullOrWhiteSpace(filter.CodePrefix))
        {
            where.Add("ACC.CODE LIKE @codePrefix");
            parameters.Add(ErpSqlParameter.Of("@codePrefix", filter.CodePrefix + "%", DbType.AnsiString));
        }

        if (!string.IsNullOrWhiteSpace(filter.NameContains))
        {
            where.Add("ACC.DEFINITION_ LIKE @nameLike");
            // The substring match wraps the value in % on both sides, so it cannot use an index.
            // Wildcards typed by the user still act as wildcards.
            parameters.Add(ErpSqlParameter.Of("@nameLike", "%" + filter.NameContains + "%", DbType.AnsiString));
        }

        if (filter.AccountType is { } accountType)
        {
            where.Add("ACC.ACCTYPE = @accType");
            parameters.Add(ErpSqlParameter.Of("@accType", LobjectsGlAccountMapper.MapAccountType(accountType), DbType.Int32));
        }

        if (filter.Status is { } status)
        {
            where.Add("ACC.ACTIVE = @active");
            parameters.Add(ErpSqlParameter.Of("@active", (int)status, DbType.Int32));
        }

        // With no filters there is no WHERE clause, so the page runs over all accounts.
        var whereClause = where.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", where);
        // A Take of zero or below falls back to a page of 100, and a negative Skip is clamped to
        // 0. For example, Take=0 and Skip=-5 give OFFSET 0 ROWS FETCH NEXT 100 ROWS ONLY.
        var take = filter.Take <= 0 ? 100 : filter.Take;
        var skip = filter.Skip < 0 ? 0 : filter.Skip;

        // skip and take are plain ints, so inlining them cannot inject text. OFFSET/FETCH needs
        // the ORDER BY, and ordering by code keeps the pages stable across calls.
        var sql =
            $"SELECT {LobjectsGlAccountMapper.SqlSelectColumns(currencyColumn)} {LobjectsGlAccountMapper.SqlFromClause(firmNumber)}{whereClause} " +
            "ORDER BY ACC.CODE " +
            $"OFFSET {skip} ROWS FETCH NEXT {take} ROWS ONLY";
        return (sql, parameters);
    }

    /// <summary>
    /// Column names are resolved once per session from candidate lists and then cached. The cache
    /// ignores the firm and period arguments, so later calls reuse the first period's columns. Two
    /// racing callers may both resolve them, and the last one written is kept.
    /// </summary>
    private async Task<GlVoucherSchema> ResolveGlVoucherSchemaAsync(int firmNumber, int periodNumber, CancellationToken ct)
    {
        var cached = _glVoucherSchema;
        if (cached is not null) return cached;

        var fiche = LobjectsTableNames.EmFiche(firmNumber, periodNumber);
        var line = LobjectsTableNames.EmFLine(firmNumber, periodNumber);

        var dateTimeCol = await ResolveColumnAsync(fiche, LobjectsGlVoucherMapper.HeaderTimeCandidates, ct).ConfigureAwait(false);
        var totalDebitCol = await ResolveColumnAsync(fiche, LobjectsGlVoucherMapper.TotalDebitCandidates, ct).ConfigureAwait(false);
        var totalCreditCol = await ResolveColumnAsync(fiche, LobjectsGlVoucherMapper.TotalCreditCandidates, ct).ConfigureAwait(false);
        var sourceSiteCol = await ResolveColumnAsync(line, LobjectsGlVoucherMapper.LineFicheRefCandidates, ct).ConfigureAwait(false);

        var schema = new GlVoucherSchema(dateTimeCol, totalDebitCol, totalCreditCol, sourceSiteCol);
        _glVoucherSchema = schema;
        return schema;
    }

    // -------------------------- GLVOUCHER ----------------------------------

    public async Task<ErpResult<ErpGlVoucher>> GetGlVoucherByNumberAsync(string number, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(number);
        EnsureSqlHelper();
        var schema = await ResolveGlVoucherSchemaAsync(Firm.Number, Period.Number, cancellationToken).ConfigureAwait(false);
        var sql =
            $"SELECT {LobjectsGlVoucherMapper.HeaderSelectColumns(schema.HeaderTime, schema.TotalDebit, schema.TotalCredit)} " +
            $"{LobjectsGlVoucherMapper.HeaderFromClause(Firm.Number, Period.Number)} " +
            "WHERE F.FICHENO = @no";
        var prov = LobjectsGlVoucherMapper.BuildProvenance(_capabilities);
        ErpRow? header = null;

        // Only the first matching header is used. If several vouchers share a number, whichever
        // row the server returns first wins.
        await foreach (var r in _logoSql!.QueryAsync(sql, new[] { ErpSqlParameter.Of("@no", number, DbType.AnsiString) }, 15, null, cancellationToken).ConfigureAwait(false))
        {
            header = r;
            break;
        }
        if (header is null)
        {
            return ErpResult<ErpGlVoucher>.Fail(
                $"GLVoucher bulunamadi: number='{number}' firm={Firm.Number} period={Period.Number}");
        }

        var sqlRef = header.GetAs<long>("LOGICALREF");
        var lines = await ReadGlVoucherLinesAsync(sqlRef, cancellationToken).ConfigureAwait(false);
        return ErpResult<ErpGlVoucher>.Ok(LobjectsGlVoucherMapper.FromHeaderRow(header, lines, prov));
    }

#if false // QueryGlVouchersAsync ikinci kopya; kullanilan: LobjectsSession.GlQueries.cs
    public async IAsyncEnumerable<ErpGlVoucher> QueryGlVouchersAsync(
        ErpGlVoucherFilter filter,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        EnsureSqlHelper();
        var schema = await ResolveGlVoucherSchemaAsync(Firm.Number, Period.Number, cancellationToken).ConfigureAwait(false);
        var (sql, parameters) = LobjectsGlVoucherMapper.BuildQuerySql(
            Firm.Number, Period.Number,
            schema.HeaderTime, schema.TotalDebit, schema.TotalCredit,
            filter, NextGlVoucherCursorPredicateWord());
        var prov = LobjectsGlVoucherMapper.BuildProvenance(_capabilities);

        // Lines are read per header while the header reader is still open. That is one extra query
        // per voucher, and the SQL helper has to allow overlapping commands.
        await foreach (var header in _logoSql!.QueryAsync(sql, parameters, null, null, cancellationToken).ConfigureAwait(false))
        {
            var sqlRef = header.GetAs<long>("LOGICALREF");
            var lines = await ReadGlVoucherLinesAsync(sqlRef, cancellationToken).ConfigureAwait(false);
            yield return LobjectsGlVoucherMapper.FromHeaderRow(header, lines, prov);
        }
    }
#endif

    public async Task<ErpResult<ErpGlVoucher>> CreateGlVoucherAsync(ErpGlVoucher voucher, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(voucher);
        ArgumentException.ThrowIfNullOrWhiteSpace(voucher.Number);
        EnsureSqlHelper();

        // Shape validation runs before any database access. Account existence is checked next, and
        // uniqueness last, so the cheaper failures return first.
        var failed = ErpGlVoucherValidator.TryFail(voucher);
        if (failed is not null)
        {
            return failed;
        }

        var dupFailed = await ValidateGlAccountsExistAsync(voucher, cancellationToken).ConfigureAwait(false);
        if (dupFailed is not null)
        {
            return dupFailed;
        }

        // "~" is passed through as a number the system assigns, so it cannot clash with an
        // existing voucher and the duplicate lookup is skipped. The same check later skips the ref
        // lookup after insert, because the stored number is not known here.
        if (voucher.Number != "~")
        {
            var existingRef = await LookupGlVoucherLogicalRefAsync(voucher.Number, cancellationToken).ConfigureAwait(false);
            if (existingRef is not null)
            {
                return ErpResult<ErpGlVoucher>.Fail(
                    $"GLVoucher zaten var: number='{voucher.Number}' (Create reddedildi).");
            }
        }

        var prov = LobjectsGlVoucherMapper.BuildProvenance(_capabilities);
        // The delegate runs on the single-threaded worker, so every use of the COM data object
        // (create, fill, post, release) has to stay inside this lambda. Awaiting inside it or
        // handing the object out would move it off that thread.
        var created = await _sta.Submit(
            $"lobjects.gl_voucher.create[{voucher.Number}]",
            () =>
            {
                var dataObj = _unity.NewDataObject(GlVoucherDataType);
                try
                {
                    ComCrudHelper.NewSafely(dataObj);
                    LobjectsGlVoucherMapper.ApplyHeaderToLogo(dataObj, voucher);
                    // An empty Lines list leaves whatever lines the data object already holds.
                    // Only a non-empty list clears them and rewrites the whole set in order, so
                    // lines are never merged one by one.
                    if (voucher.Lines.Count > 0)
                    {
                        LobjectsDataAccess.ClearLines(dataObj);
                        for (var i = 0; i < voucher.Lines.Count; i++)
                        {
                            LobjectsGlVoucherMapper.AppendLineToLogo(dataObj, voucher.Lines[i]);
                        }
                    }

                    ComCrudHelper.InsertOrUpdateThenPost(_unity, dataObj, false, $"gl_voucher number='{voucher.Number}'");
                    long? postRef = ComCrudHelper.TryReadLogicalRef(dataObj);

                    // Totals are computed from the input voucher, not read back from what was
                    // posted.
                    var posted = ErpGlVoucherValidator.WithComputedTotals(voucher with { Provenance = prov });
                    if (postRef is not null)
                        posted.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue { Name = "LOGICALREF", Kind = ErpFieldKind.Identifier, Origin = ErpFieldOrigin.ProviderCapability, Value = postRef.Value };
                    return posted;
                }
                finally
                {
                    // The COM object is released even when NewSafely or Post throws, so a
                    // failed write does not hold it.
                    ComCrudHelper.ReleaseSilently(dataObj);
                }
            },
            cancellationToken).ConfigureAwait(false);

        // The ref read back after Post is in Extensions when Logo gave one. If it did not, the ref is
        // looked up by number after the insert has committed. If that lookup finds nothing, the
        // voucher is still returned as Created, without the ref.
        if (!created.Extensions.Contains("LOBJECTS:LOGICALREF") && created.Number != "~")
        {
            var sqlRef = await LookupGlVoucherLogicalRefAsync(created.Number, cancellationToken).ConfigureAwait(false);
            if (sqlRef is not null)
            {
                created.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue
                {
                    Name = "LOGICALREF",
                    Kind = ErpFieldKind.Identifier,
                    Origin = ErpFieldOrigin.ProviderCapability,
                    Value = sqlRef.Value,
                };
            }
        }

        return ErpResult<ErpGlVoucher>.Ok(created, ErpResultKind.Created);
    }

    public async Task<ErpResult<ErpGlVoucher>> UpdateGlVoucherAsync(ErpGlVoucher voucher, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(voucher);
        ArgumentException.ThrowIfNullOrWhiteSpace(voucher.Number);
        EnsureSqlHelper();

        var failed = ErpGlVoucherValidator.TryFail(voucher);
        if (failed is not null)
        {
            return failed;
        }

        var dupFailed = await ValidateGlAccountsExistAsync(voucher, cancellationToken).ConfigureAwait(false);
        if (dupFailed is not null)
        {
            return dupFailed;
        }

        // Update needs an existing row. Its logical ref is resolved before entering the worker so
        // that ReadForUpdate loads that exact record, and it is echoed back in Extensions.
        var existingRef = await LookupGlVoucherLogicalRefAsync(voucher.Number, cancellationToken).ConfigureAwait(false);
        if (existingRef is null)
        {
            return ErpResult<ErpGlVoucher>.Fail(
                $"GLVoucher bulunamadi: number='{voucher.Number}' firm={Firm.Number} period={Period.Number}");
        }

        var prov = LobjectsGlVoucherMapper.BuildProvenance(_capabilities);
        var updated = await _sta.Submit(
            $"lobjects.gl_voucher.update[{voucher.Number}]",
            () =>
            {
                dynamic dataObj = _unity.NewDataObject(GlVoucherDataType);
                try
                {
                    ComCrudHelper.ReadForUpdate(_unity, dataObj, existingRef.Value, $"gl_voucher number='{voucher.Number}'");
                    LobjectsGlVoucherMapper.ApplyHeaderToLogo(dataObj, voucher);
                    // As on create, an empty Lines list keeps the stored lines untouched.
                    // Otherwise every existing line is replaced by the supplied ones.
                    if (voucher.Lines.Count > 0)
                    {
                        LobjectsDataAccess.ClearLines(dataObj);
                        for (var i = 0; i < voucher.Lines.Count; i++)
                        {
                            LobjectsGlVoucherMapper.AppendLineToLogo(dataObj, voucher.Lines[i]);
                        }
                    }

                    ComCrudHelper.InsertOrUpdateThenPost(_unity, dataObj, true, $"gl_voucher number='{voucher.Number}'");

                    var computed = ErpGlVoucherValidator.WithComputedTotals(voucher with { Provenance = prov });
                    computed.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue
                    {
                        Name = "LOGICALREF", Kind = ErpFieldKind.Identifier, Origin = ErpFieldOrigin.ProviderCapability, Value = existingRef.Value };
                    return computed;
                }
                finally
                {
                    ComCrudHelper.ReleaseSilently(dataObj);
                }
            },
            cancellationToken).ConfigureAwait(false);

        return ErpResult<ErpGlVoucher>.Ok(updated, ErpResultKind.Updated);
    }
}
