/*
 * Deletes an account card through a COM data object and runs read-only SQL checks and lookups for
 * bank transfer vouchers, all in the session's firm and period tables. DeleteArpAsync finds the
 * card's LOGICALREF with SQL off the worker, then submits a Read, Delete, Post sequence to the STA
 * worker. PrecheckBankVoucherAsync gathers human-readable problems into a list instead of
 * throwing, which PreviewBankVoucherAsync turns into its result. The SQL helpers dereference
 * _logoSql, so the public methods call EnsureSqlHelper before any of them run.
 */
using ERP.Core.Contracts;
using ERP.Shared.Contracts.Ipc;
using ERP.Core.Data;
using ERP.Core.Exceptions;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;
using ERP.Providers.Lobjects.Worker;

namespace ERP.Providers.Lobjects;
/// <summary>
/// Logo Unity üzerinden açılmış firma oturumu —
/// STA worker sahipliğinde, tüm COM etkileşimi worker thread'ine serileştirilir.
/// </summary>
internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    public async Task<ErpResult> DeleteArpAsync(string code, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        // Must run before the lookup, since LookupArpLogicalRefAsync dereferences _logoSql.
        EnsureSqlHelper();

        // SQL adımı (worker dışı): var mı?
        long? existingRef = await LookupArpLogicalRefAsync(code, cancellationToken).ConfigureAwait(false);
        // A missing code is reported as a failed result, not an exception, and nothing is
        // submitted to the worker.
        if (existingRef is null)
        {
            return ErpResult.Fail($"ARP bulunamadi: code='{code}' firm={Firm.Number}");
        }

        // Command yolu: Unity Data.Read(ref) → Delete → Post.
        await _sta.Submit($"lobjects.arp.delete[{code}]", () =>
        {
            dynamic unity = _unity;
            // The data object is created inside the submitted delegate, so it is created, used and
            // released within the same worker call.
            dynamic data = unity.NewDataObject(30);
            try
            {
                try
                {
                    // Reads the record by the ref found through SQL; a false return becomes an
                    // ErpProviderException carrying the COM last-error text.
                    if ((bool)data.Read((long)existingRef) != true)
                    {
                        throw new ErpProviderException($"Data.Read basarisiz code='{code}' ref={existingRef}: {SafeGetLastError(_unity)}");
                    }
                }
                catch (Exception ex) when (ex is not ErpProviderException)
                {
                    throw new ErpProviderException($"Data.Read(ref={existingRef}) hata: {ex.Message}", ex);
                }

                try
                {
                    if ((bool)data.Delete() != true)
                    {
                        throw new ErpProviderException($"Data.Delete basarisiz code='{code}': {SafeGetLastError(_unity)}");
                    }
                }
                catch (Exception ex) when (ex is not ErpProviderException)
                {
                    throw new ErpProviderException($"Data.Delete hata: {ex.Message}", ex);
                }

                // Exceptions from Post are ignored, so once Delete returns true the method reports
                // Deleted.
                try { data.Post(); } catch { }
            }
            finally
            {
                // Runs whether Read or Delete succeeded or threw, so the COM object is released on
                // every path.
                if (data is not null && System.Runtime.InteropServices.Marshal.IsComObject(data))
                {
                    try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(data); } catch { }
                }
            }
        }, cancellationToken).ConfigureAwait(false);

        return ErpResult.Ok(ErpResultKind.Deleted);
    }

    // Worker dışı SQL yardımcıları.
    private async Task<long?> LookupPayPlanRefAsync(string code, CancellationToken cancellationToken)
    {
        // Firm number is zero-padded to three digits, e.g. firm 5 gives LG_005_PAYPLANS; the code
        // value goes in as a parameter.
        string sql = $"SELECT TOP 1 LOGICALREF FROM LG_{Firm.Number:D3}_PAYPLANS WHERE CODE = @code";
        return await _logoSql!.ExecuteScalarAsync<long?>(sql,
            new[] { ErpSqlParameter.Of("@code", code, System.Data.DbType.AnsiString) },
            timeoutSeconds: 10, ct: cancellationToken).ConfigureAwait(false);
    }

    private async Task<long?> LookupArpLogicalRefAsync(string code, CancellationToken cancellationToken)
    {
        string table = LobjectsTableNames.ClCards(Firm.Number);
        string sql = $"SELECT TOP 1 LOGICALREF FROM {table} WHERE CODE = @code";
        return await _logoSql!.ExecuteScalarAsync<long?>(sql,
            new[] { ErpSqlParameter.Of("@code", code, System.Data.DbType.AnsiString) },
            timeoutSeconds: 10, ct: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each filter field that is set adds one condition and its matching parameter, joined with
    /// AND; filter text goes only into parameters, while skip and take are integers placed into the
    /// SQL text.
    /// </summary>
    private static (string Sql, IReadOnlyCollection<ErpSqlParameter> Parameters) BuildArpQuerySql(
        int firmNumber, ErpArpFilter filter, string identityColumn)
    {
        var conditions = new List<string>(4);
        var parameters = new List<ErpSqlParameter>(4);

        if (!string.IsNullOrWhiteSpace(filter.CodePrefix))
        {
            conditions.Add("ARP.CODE LIKE @codePrefix");
            // Prefix match: CodePrefix "120" becomes the pattern "120%".
            parameters.Add(ErpSqlParameter.Of("@codePrefix", filter.CodePrefix + "%", System.Data.DbType.AnsiString));
        }

        if (!string.IsNullOrWhiteSpace(filter.TitleContains))
        {
            conditions.Add("ARP.DEFINITION_ LIKE @titleLike");
            // Substring match: TitleContains "abc" becomes "%abc%".
            parameters.Add(ErpSqlParameter.Of("@titleLike", "%" + filter.TitleContains + "%", System.Data.DbType.AnsiString));
        }

        if (filter.Kind is { } kind)
        {
            conditions.Add("ARP.CARDTYPE = @cardType");
            // The enum's integer value is compared with CARDTYPE.
            parameters.Add(ErpSqlParameter.Of("@cardType", (int)kind, System.Data.DbType.Int32));
        }

        if (filter.Status is { } status)
        {
            conditions.Add("ARP.ACTIVE = @active");
            parameters.Add(ErpSqlParameter.Of("@active", (int)status, System.Data.DbType.Int32));
        }

        // With no conditions the query has no WHERE clause and returns all cards, paged.
        string where = conditions.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", conditions);

        // Non-positive Take falls back to 100 and negative Skip to 0; e.g. Take 0, Skip -5 gives
        // OFFSET 0 ROWS FETCH NEXT 100 ROWS ONLY.
        int take = filter.Take <= 0 ? 100 : filter.Take;
        int skip = filter.Skip < 0 ? 0 : filter.Skip;

        // OFFSET/FETCH needs an ORDER BY; ordering by code keeps pages consistent between calls.
        string baseSql =
            $"SELECT {LobjectsArpMapper.SqlSelectColumns(identityColumn)} " +
            $"{LobjectsArpMapper.SqlFromClause(firmNumber)}{where} " +
            "ORDER BY ARP.CODE " +
            $"OFFSET {skip} ROWS FETCH NEXT {take} ROWS ONLY";

        return (baseSql, parameters);
    }

    // ---------------------------------------------------------------------
    // Bankaya yansıyan havale/EFT fişi
    // ---------------------------------------------------------------------
    public async Task<BankVoucherPreviewResult> PreviewBankVoucherAsync(BankVoucherRequest request, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);
        EnsureSqlHelper();

        // Bank and card lookups run even when validation already found problems; the resolved card
        // refs are not used here.
        var (problems, bank, _, existingRef) = await PrecheckBankVoucherAsync(request, cancellationToken).ConfigureAwait(false);

        // Success only when no problem was collected; BankAccountTitle stays null when no bank
        // account row was found.
        return new BankVoucherPreviewResult
        {
            Success = problems.Count == 0,
            Problems = problems,
            BankAccountTitle = bank.Title,
            Total = LobjectsBankVoucher.Total(request),
            LineCount = request.Lines?.Count ?? 0,
            ExistingRef = existingRef
        };
    }

    public async Task<BankVoucherInfoResult?> GetBankVoucherAsync(BankVoucherKeyRequest request, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);
        EnsureSqlHelper();

        long? fiche = await ResolveBankVoucherRefAsync(request, cancellationToken).ConfigureAwait(false);
        // A null or non-positive ref yields Found = false instead of a read.
        return fiche is > 0 ? await ReadBankVoucherAsync(fiche.Value, cancellationToken).ConfigureAwait(false) : new BankVoucherInfoResult { Found = false };
    }

    // --- helpers ---
    private async Task<(List<string> Problems, (long Ref, string? Title) Bank, Dictionary<string, long> ArpRefs, long? ExistingRef)>
        PrecheckBankVoucherAsync(BankVoucherRequest r, CancellationToken ct)
    {
        // Starts from the validation messages; each lookup below appends to the same list.
        List<string> problems = LobjectsBankVoucher.Validate(r);
        var arpRefs = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        (long Ref, string? Title) bank = (0, null);

        // A blank bank account code skips the lookup, leaving bank as (0, null).
        if (!string.IsNullOrWhiteSpace(r.BankAccountCode))
        {
            await foreach (ErpRow row in _logoSql!.QueryAsync(
                $"SELECT TOP 1 LOGICALREF, DEFINITION_, ACTIVE, CURRENCY FROM {LobjectsTableNames.BankAcc(Firm.Number)} WHERE CODE = @c",
                new[] { ErpSqlParameter.Of("@c", r.BankAccountCode.Trim(), System.Data.DbType.AnsiString) }, timeoutSeconds: 10, ct: ct).ConfigureAwait(false))
            {
                bank = (L(row, "LOGICALREF"), S(row, "DEFINITION_"));
                // Any non-zero ACTIVE value is reported as inactive, so only 0 passes.
                if (L(row, "ACTIVE") != 0) { problems.Add($"Banka hesabi {r.BankAccountCode.Trim()} pasif."); }
                long cur = L(row, "CURRENCY");
                // Only CURRENCY 0 or 160 passes; any other value adds the currency problem.
                if (cur != 0 && cur != 160) { problems.Add($"Banka hesabi {r.BankAccountCode.Trim()} dovizli — yalniz TL hesap desteklenir."); }
            }
            // bank.Ref stays 0 when the query returned no row.
            if (bank.Ref == 0) { problems.Add($"Banka hesabi bulunamadi: {r.BankAccountCode.Trim()} (LG_{Firm.Number:D3}_BANKACC)."); }
        }

        // Codes are trimmed, blanks dropped and duplicates merged case-insensitively, so "C1" and
        // " c1 " on two lines cause one query.
        foreach (string code in (r.Lines ?? Array.Empty<BankVoucherLineRequest>()).Select(l => l.ArpCode?.Trim()).Where(c => !string.IsNullOrEmpty(c)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            long cref = 0;
            await foreach (ErpRow row in _logoSql!.QueryAsync($"SELECT TOP 1 LOGICALREF, ACTIVE FROM {LobjectsTableNames.ClCards(Firm.Number)} WHERE CODE = @c", new[] { ErpSqlParameter.Of("@c", code!, System.Data.DbType.AnsiString) }, timeoutSeconds: 10, ct: ct).ConfigureAwait(false))
            {
                cref = L(row, "LOGICALREF");
                if (L(row, "ACTIVE") != 0) { problems.Add($"Cari {code} pasif."); }
            }
            // An inactive card still gets its ref stored; only a missing one is left out of
            // arpRefs.
            if (cref == 0) { problems.Add($"Cari bulunamadi: {code}."); }
            else { arpRefs[code!] = cref; }
        }

        long? existing = null;
        string no = LobjectsBankVoucher.Number(r.Number);
        // When the normalized number is "~", the duplicate check is skipped and ExistingRef stays
        // null.
        if (no != "~")
        {
            existing = await LookupBankVoucherRefAsync(no, r.TrCode, ct).ConfigureAwait(false);
            // A duplicate adds a problem, but its ref is still returned so callers can show it.
            if (existing is > 0) { problems.Add($"Ayni numarali banka fisi donemde zaten var: {no} (ref {existing})."); }
        }
        return (problems, bank, arpRefs, existing);
    }

    private Task<long?> LookupBankVoucherRefAsync(string number, int trCode, CancellationToken ct)
    {
        // Searches the current period's voucher table; if several rows share number and TrCode,
        // the highest LOGICALREF wins.
        return _logoSql!.ExecuteScalarAsync<long?>(
            $"SELECT TOP 1 LOGICALREF FROM {LobjectsTableNames.BnFiche(Firm.Number, Period.Number)} WHERE FICHENO = @n AND TRCODE = @t ORDER BY LOGICALREF DESC",
            new[]
            {
                ErpSqlParameter.Of("@n", number, System.Data.DbType.AnsiString),
                ErpSqlParameter.Of("@t", trCode, System.Data.DbType.Int32)
            },
            timeoutSeconds: 10, ct: ct);
    }

    private async Task<long?> ResolveBankVoucherRefAsync(BankVoucherKeyRequest k, CancellationToken ct)
    {
        // A positive LogicalRef is used as is, without checking the number.
        if (k.LogicalRef is > 0) { return k.LogicalRef; }
        // Neither a positive ref nor a number gives null, which the caller reports as not found.
        return string.IsNullOrWhiteSpace(k.Number)
            ? null
            : await LookupBankVoucherRefAsync(k.Number.Trim(), k.TrCode, ct).ConfigureAwait(false);
    }

    private async Task<(List<long> BankAccountRefs, List<long> ClientRefs)> ReadBankVoucherLineRefsAsync(long ficheRef, CancellationToken ct)
    {
        var bankAccountRefs = new List<long>();
        var clientRefs = new List<long>();
        // The two lists are filled in step, so index i in both belongs to the same line, ordered
        // by LINENR then LOGICALREF.
        await foreach (ErpRow row in _logoSql!.QueryAsync(
            $"SELECT BNACCREF, CLIENTREF FROM {LobjectsTableNames.BnFLine(Firm.Number, Period.Number)} WHERE SOURCEFREF = @r ORDER BY LINENR, LOGICALREF",
            new[] { ErpSqlParameter.Of("@r", ficheRef, System.Data.DbType.Int64) }, timeoutSeconds: 15, ct: ct).ConfigureAwait(false))
        {
            bankAccountRefs.Add(L(row, "BNACCREF"));
            clientRefs.Add(L(row, "CLIENTREF"));
        }
        return (bankAccountRefs, clientRefs);
    }
}
