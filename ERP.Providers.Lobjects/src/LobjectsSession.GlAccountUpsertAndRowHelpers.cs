/*
 * Creates, updates and deletes general-ledger accounts through COM data objects run on the STA
 * worker, after SQL lookups by account code check the parent, the existing record and any
 * children. It also holds null-tolerant row readers and a retry that creates a multi-dispatch
 * invoice with a header project. Each write first does its SQL checks on the async side and then
 * submits one closure to _sta. That closure creates the COM object, fills or deletes it, posts it
 * and releases it in a finally block. Whether a LOGICALREF exists for the code decides between
 * update and insert.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ERP.Core.Contracts;
using ERP.Core.Data;
using ERP.Core.Exceptions;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Shared.Contracts.Ipc;
using ERP.Providers.Lobjects.Mapping;
using ERP.Providers.Lobjects.Worker;
using Microsoft.Extensions.Logging;

namespace ERP.Providers.Lobjects;

/// <summary>Logo UnityObjects COM oturumu (STA worker).</summary>
internal sealed partial class LobjectsSession : IErpSession
{
    /// <summary>
    /// Calls CreateMultiAsync again, this time passing headerProject. If that call still fails with
    /// the project-required message, it throws a new ErpProviderException that names the header
    /// project tried and appends the first message. Any other exception passes through unchanged,
    /// and headerSource appears only in the log line.
    /// </summary>
    private async Task<long?> RetryWithHeaderProjectAsync(
        string kind,
        int trCode,
        IReadOnlyList<DispatchInfo> dispatches,
        string number,
        DateOnly date,
        DispatchInvoiceCreateRequest r,
        string[] notes,
        string headerProject,
        string headerSource,
        CancellationToken ct)
    {
        _logger.LogWarning(
            "dispatch_invoice.create: Logo {Kod} (proje zorunlu) → tekrar: baslik projesi {Proje} ({Kaynak}), {Adet} irsaliye",
            "32563", headerProject, headerSource, dispatches.Count);
        try
        {
            return await CreateMultiAsync(kind, trCode, dispatches, number, date, r, notes, headerProject, ct).ConfigureAwait(false);
        }
        catch (ErpProviderException ex) when (LobjectsDispatchInvoice.IsProjectRequired(ex.Message))
        {
            throw new ErpProviderException(
                LobjectsDispatchInvoice.ProjectRequiredMessage(dispatches, false)
                + " (baslik projesi '" + headerProject + "' denendi — proje Logo'da var mi / aktif mi?) · "
                + ex.Message);
        }
    }

    /// <summary>
    /// Counts the rows in the current firm and period StFiche table whose CLIENTREF equals
    /// clientRef. _logoSql is dereferenced with !, so the SQL helper must already be set up.
    /// </summary>
    private async Task<int> CountClientDispatchesAsync(long clientRef, CancellationToken ct)
    {
        return await _logoSql!.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM " + LobjectsTableNames.StFiche(Firm.Number, Period.Number) + " WHERE CLIENTREF = @c",
            new[] { ErpSqlParameter.Of("@c", clientRef, DbType.Int64) },
            15,
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing column, null or DBNull all read as 0. Any other value is converted with the
    /// invariant culture, so a value that is not numeric throws.
    /// </summary>
    private static long L(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var value) || value is null || value is DBNull)
        {
            return 0L;
        }
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Same rule as L, giving a decimal: an absent or null value becomes 0m.
    /// </summary>
    private static decimal M(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var value) || value is null || value is DBNull)
        {
            return 0m;
        }
        return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns null for a missing or null value, otherwise the invariant-culture string with
    /// trailing whitespace removed, so "ABC   " becomes "ABC".
    /// </summary>
    private static string? S(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var value) || value is null || value is DBNull)
        {
            return null;
        }
        return Convert.ToString(value, CultureInfo.InvariantCulture)?.TrimEnd();
    }

    /// <summary>
    /// Delegates to ResolveColumnAsync on the firm's account table, using the mapper's list of
    /// currency-column candidates.
    /// </summary>
    private Task<string> ResolveGlAccountCurrencyColumnAsync(int firmNumber, CancellationToken cancellationToken)
    {
        return ResolveColumnAsync(
            LobjectsTableNames.EMuhAcc(firmNumber),
            LobjectsGlAccountMapper.CurrencyColumnCandidates,
            cancellationToken);
    }

    /// <summary>
    /// A blank code throws, while a blank name or a missing parent comes back as a Fail result with
    /// a validation error. A code with no parent (ParentOf returns null) skips the parent check.
    /// </summary>
    public async Task<ErpResult<ErpGlAccount>> UpsertGlAccountAsync(ErpGlAccount account, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(account);
        ArgumentException.ThrowIfNullOrWhiteSpace(account.Code, "account.Code");
        EnsureSqlHelper();

        if (string.IsNullOrWhiteSpace(account.Name))
        {
            return ErpResult<ErpGlAccount>.Fail(
                "GLAccount adi bos olamaz: code='" + account.Code + "'",
                new[]
                {
                    new ErpValidationError { Code = "name_required", Message = "Hesap adi zorunlu", FieldName = "Name" },
                });
        }

        var parentCode = ErpGlAccountCode.ParentOf(account.Code);
        if (parentCode != null)
        {
            var parentRef = await LookupGlAccountLogicalRefAsync(parentCode, cancellationToken).ConfigureAwait(false);
            if (!parentRef.HasValue)
            {
                return ErpResult<ErpGlAccount>.Fail(
                    $"Ust hesap bulunamadi: '{parentCode}' (hesap '{account.Code}' icin).",
                    new[]
                    {
                        new ErpValidationError { Code = "parent_missing", Message = "Ust hesap yok: " + parentCode, FieldName = "Code" },
                    });
            }
        }

        // The lookup by code decides the branch: when a row is found the record is read and
        // updated, otherwise a new record is created.
        var existingRef = await LookupGlAccountLogicalRefAsync(account.Code, cancellationToken).ConfigureAwait(false);
        var isUpdate = existingRef.HasValue;
        var prov = LobjectsGlAccountMapper.BuildProvenance(_capabilities);

        // This closure runs on the STA worker, and the data object is released in finally even
        // when reading, mapping or posting throws.
        var saved = await _sta.Submit<ErpGlAccount>("lobjects.gl_account.upsert[" + account.Code + "]", () =>
        {
            dynamic obj = _unity.NewDataObject(GlAccountDataType);
            try
            {
                if (isUpdate)
                {
                    ComCrudHelper.ReadForUpdate(_unity, obj, existingRef.Value, "gl_account code='" + account.Code + "'");
                }
                else
                {
                    ComCrudHelper.NewSafely(obj);
                }

                LobjectsGlAccountMapper.ApplyToLogo(obj, account);
                ComCrudHelper.InsertOrUpdateThenPost(_unity, obj, isUpdate, "gl_account code='" + account.Code + "'");

                // An update keeps the ref it looked up, and an insert reads the ref from the
                // posted object. If no ref is available, the LOGICALREF extension is left off.
                long? logicalRef = existingRef ?? ComCrudHelper.TryReadLogicalRef(obj);
                // Returns a copy of the input record with Level and ParentCode taken from the code
                // and with the session's provenance added.
                var result = account with
                {
                    Level = ErpGlAccountCode.LevelOf(account.Code),
                    ParentCode = parentCode,
                    Provenance = prov,
                };
                if (logicalRef is long lref)
                {
                    result.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue
                    {
                        Name = "LOGICALREF",
                        Kind = ErpFieldKind.Integer,
                        Origin = ErpFieldOrigin.Provider,
                        Value = lref,
                    };
                }
                return result;
            }
            finally
            {
                ComCrudHelper.ReleaseSilently(obj);
            }
        }, cancellationToken).ConfigureAwait(false);

        // The result kind reports Updated or Created, matching the branch chosen before the COM
        // call.
        return ErpResult<ErpGlAccount>.Ok(saved, isUpdate ? ErpResultKind.Updated : ErpResultKind.Created);
    }

    /// <summary>
    /// Fails without touching COM when the code is unknown or when the child count is above zero.
    /// Only a leaf account that exists goes on to read, delete and post on the STA worker.
    /// </summary>
    public async Task<ErpResult> DeleteGlAccountAsync(string code, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        EnsureSqlHelper();

        var existingRef = await LookupGlAccountLogicalRefAsync(code, cancellationToken).ConfigureAwait(false);
        if (!existingRef.HasValue)
        {
            return ErpResult.Fail($"GLAccount bulunamadi: code='{code}' firm={Firm.Number}", null);
        }

        var children = await CountGlAccountChildrenAsync(code, cancellationToken).ConfigureAwait(false);
        if (children > 0)
        {
            return ErpResult.Fail($"GLAccount silinemez: '{code}' altinda {children} hesap var.", null);
        }

        await _sta.Submit("lobjects.gl_account.delete[" + code + "]", () =>
        {
            dynamic obj = _unity.NewDataObject(GlAccountDataType);
            try
            {
                ComCrudHelper.ReadDeletePost(_unity, obj, existingRef.Value, "gl_account code='" + code + "'");
            }
            finally
            {
                ComCrudHelper.ReleaseSilently(obj);
            }
        }, cancellationToken).ConfigureAwait(false);

        return ErpResult.Ok(ErpResultKind.Deleted);
    }

    /// <summary>
    /// TOP 1 makes a duplicated CODE return just one row. Callers treat a null result as meaning no
    /// such account. The code is bound as an AnsiString parameter.
    /// </summary>
    private async Task<long?> LookupGlAccountLogicalRefAsync(string code, CancellationToken cancellationToken)
    {
        var sql = "SELECT TOP 1 LOGICALREF FROM " + LobjectsTableNames.EMuhAcc(Firm.Number) + " WHERE CODE = @code";
        return await _logoSql!.ExecuteScalarAsync<long?>(
            sql,
            new[] { ErpSqlParameter.Of("@code", code, DbType.AnsiString) },
            10,
            cancellationToken).ConfigureAwait(false);
    }
}
