/*
 * Finds a card row in a Logo firm table by logical reference or code and compares the requested
 * field values with what the table holds. On a real update it writes the changed fields through a
 * COM data object on the STA worker, then re-reads the row over SQL to check them. DiffCardAsync
 * and UpdateCardAsync both go through PatchCardAsync and differ only in the dryRun flag.
 * ReadCardValuesAsync supplies the before and after snapshots, limited to columns for which
 * ResolveColumnAsync returns non-null. The constructor stores the worker, COM root object, firm,
 * period and SQL helper that the other members share.
 */
using System.Collections.Frozen;
using ERP.Core;
using ERP.Core.Contracts;
using ERP.Core.Data;
using ERP.Core.Models;
using ERP.Providers.Lobjects.Mapping;
using ERP.Providers.Lobjects.Worker;
using ERP.Shared.Contracts;
using ERP.Shared.Contracts.Ipc;
using Microsoft.Extensions.Logging;

namespace ERP.Providers.Lobjects;

/// <summary>
/// Logo LObjects Unity COM oturumu.
/// </summary>
internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    // Card update worker'da COM üzerinden, sonra oturum sqlHelper'ıyla yeniden okunarak doğrulanıyor

    private readonly Dictionary<string, string> _columnCache = new(StringComparer.OrdinalIgnoreCase);

    private LobjectsSession(StaWorker sta, object unity, ErpUserInfo user, ErpFirm firm, ErpPeriod period,
        LobjectsOptions options, LobjectsCapabilities capabilities, ILogger<LobjectsSession> logger, ErpSqlHelper logoSqlHelper)
    {
        _sta = sta;
        _unity = unity;
        User = user;
        Firm = firm;
        Period = period;
        _options = options;
        _capabilities = capabilities;
        _logger = logger;
        _logoSql = logoSqlHelper;
    }

    public ErpUserInfo User { get; }
    public ErpFirm Firm { get; }
    public ErpPeriod Period { get; }
    public string BackendVersion => _capabilities.BackendVersion;

    private async Task<(int Fiche, int Lines, int ClLines)> CountBankVoucherResidueAsync(long ficheRef, List<long> lineRefs, CancellationToken ct)
    {
        var prm = new[] { ErpSqlParameter.Of("@r", ficheRef, System.Data.DbType.Int64) };
        int fiche = await _logoSql!.ExecuteScalarAsync<int>(
            $"SELECT COUNT(*) FROM {LobjectsTableNames.BnFiche(Firm.Number, Period.Number)} WHERE LOGICALREF = @r", prm, ct: ct).ConfigureAwait(false);
        int lines = await _logoSql!.ExecuteScalarAsync<int>(
            $"SELECT COUNT(*) FROM {LobjectsTableNames.BnFLine(Firm.Number, Period.Number)} WHERE SOURCEFREF = @r", prm, ct: ct).ConfigureAwait(false);
        int clLines = 0;
        // With no line refs the third query is skipped and clLines stays 0.
        if (lineRefs.Count > 0)
        {
            // Only the first 900 refs become parameters, which keeps the IN list under SQL
            // Server's 2100-parameter limit; any refs beyond 900 are not counted. For example,
            // three refs give "IN (@l0, @l1, @l2)".
            var p = lineRefs.Take(900).Select((x, i) => ErpSqlParameter.Of($"@l{i}", x, System.Data.DbType.Int64)).ToArray();
            clLines = await _logoSql!.ExecuteScalarAsync<int>(
                $"SELECT COUNT(*) FROM {LobjectsTableNames.ClFLine(Firm.Number, Period.Number)} WHERE MODULENR = 7 AND SOURCEFREF IN ({string.Join(", ", p.Select(x => x.Name))})",
                p, ct: ct).ConfigureAwait(false);
        }
        return (fiche, lines, clLines);
    }

    /// <summary>
    /// Removes duplicates by ordinal comparison and keeps the order of each value's first
    /// occurrence.
    /// </summary>
    private static List<string> Dedup(List<string> l) => l.Distinct(StringComparer.Ordinal).ToList();

    /// <summary>Verilen kartta ne değişeceğini söyler, hiçbir şey yapmaz.</summary>
    public Task<CardPatchResult> DiffCardAsync(CardPatchRequest request, CancellationToken cancellationToken)
        => PatchCardAsync(request, dryRun: true, cancellationToken);

    /// <summary>Kartı günceller.</summary>
    public Task<CardPatchResult> UpdateCardAsync(CardPatchRequest request, CancellationToken cancellationToken)
        => PatchCardAsync(request, dryRun: false, cancellationToken);

    private async Task<CardPatchResult> PatchCardAsync(
        CardPatchRequest request, bool dryRun, CancellationToken cancellationToken)
    {
        // The disposal and null checks come first, and EnsureSqlHelper is called before any use of
        // _logoSql below.
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);
        EnsureSqlHelper();

        string kind;
        // An invalid kind is returned as a failed result instead of letting the ArgumentException
        // propagate.
        try { kind = LobjectsCardPatch.Kind(request.Kind); }
        catch (ArgumentException ex) { return FailedCardPatch(ex.Message); }
        if (request.Fields == null || request.Fields.Count == 0)
        {
            return FailedCardPatch("Guncellenecek alan verilmedi.");
        }

        string table = LobjectsCardPatch.Table(kind, Firm.Number);
        // A LogicalRef that is null, zero or negative counts as not given, and so does a blank
        // code. When a ref is given it takes precedence over the code.
        long? logicalRef = request.LogicalRef is > 0 ? request.LogicalRef : null;
        string? code = string.IsNullOrWhiteSpace(request.Code) ? null : request.Code.Trim();
        if (logicalRef is not null)
        {
            string? found = await _logoSql!.ExecuteScalarAsync<string>(
                $"SELECT TOP 1 CODE FROM {table} WHERE LOGICALREF = @r",
                new[] { ErpSqlParameter.Of("@r", logicalRef.Value, System.Data.DbType.Int64) }, ct: cancellationToken)
                .ConfigureAwait(false);
            if (found is null)
                return FailedCardPatch($"Kart bulunamadi: ref={logicalRef.Value} ({table}).");
            // The stored CODE is trimmed only at the end and then compared ordinally. For example,
            // stored "ABC  " against a requested "abc" fails. On a match, code takes the stored
            // value.
            if (code is not null && !string.Equals(found.TrimEnd(), code, StringComparison.Ordinal))
                return FailedCardPatch($"Kod/ref uyusmuyor: ref {logicalRef.Value} kodu '{found.TrimEnd()}', istenen '{code}'. Guncelleme yapilmadi.");
            code = found.TrimEnd();
        }
        else if (code is not null)
        {
            // Code lookup uses exact SQL equality with an AnsiString parameter, and the ref it
            // finds becomes logicalRef.
            long? found = await _logoSql!.ExecuteScalarAsync<long?>(
                $"SELECT TOP 1 LOGICALREF FROM {table} WHERE CODE = @c",
                new[] { ErpSqlParameter.Of("@c", code, System.Data.DbType.AnsiString) }, ct: cancellationToken)
                .ConfigureAwait(false);
            if (found is null)
                return FailedCardPatch($"Kart bulunamadi: kod='{code}' ({table}).");
            logicalRef = found;
        }
        else
        {
            return FailedCardPatch("Kod ya da LogicalRef verilmeli.");
        }

        var map = LobjectsCardPatch.Fields(kind);
        // Keys are trimmed and upper-cased, and a null key becomes empty. Keys missing from the
        // field map are dropped, and duplicates collapse, so "name" and " NAME " both become NAME.
        var want = request.Fields.Keys.Select(k => (k ?? "").Trim().ToUpperInvariant())
            .Where(map.ContainsKey).Distinct().ToList();
        var missingColumns = new List<string>();
        var presentColumns = new List<string>();
        foreach (var col in want)
        {
            // Each column is checked on its own. Absent ones stay out of the SELECT, so the read
            // does not fail on a schema that lacks them.
            if (await ResolveColumnAsync(table, new[] { col }, cancellationToken).ConfigureAwait(false) is not null) presentColumns.Add(col);
            else missingColumns.Add(col);
        }
        var before = await ReadCardValuesAsync(table, logicalRef.Value, presentColumns, cancellationToken).ConfigureAwait(false);
        // Diff entries whose column is missing are turned into rejected entries. Only entries
        // still marked "changed" are written.
        var changes = LobjectsCardPatch.Diff(kind, before, request.Fields, request.Expected)
            .Select(c => missingColumns.Contains(c.Field, StringComparer.OrdinalIgnoreCase)
                ? c with { Status = "rejected", Reason = "Bu Logo surumunde kolon yok." }
                : c).ToList();
        var toWrite = changes.Where(c => c.Status == "changed").ToList();

        // A dry run, or a request with nothing to change, returns without touching COM: Success is
        // true and Written is false.
        if (dryRun || toWrite.Count == 0)
        {
            return new CardPatchResult
            {
                Success = true, Found = true, LogicalRef = logicalRef, Code = code,
                DryRun = dryRun, Written = false, Changes = changes,
            };
        }

        int dataType = LobjectsCardPatch.DataObjectType(kind);
        // All COM work runs inside the STA worker delegate. The label passed to Submit carries the
        // kind and code.
        var setErrors = await _sta.Submit("lobjects.card.update[" + kind + ":" + code + "]", () =>
        {
            var errors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A new data object is created for each call and released in the finally block, even
            // if ReadForUpdate or the post throws.
            dynamic obj = _unity.NewDataObject(dataType);
            try
            {
                ComCrudHelper.ReadForUpdate(_unity, obj, logicalRef!.Value,
                    "card.update " + kind + " code='" + code + "'");
                foreach (var c in toWrite)
                {
                    var field = map[c.Field];
                    // Each field's set failure is caught and recorded, so every failing field is
                    // reported rather than only the first.
                    try { LobjectsDataAccess.SetFirst(obj, LobjectsCardPatch.ComValue(field, c.New), field.XmlCandidates); }
                    catch (Exception ex) { errors[c.Field] = ex.Message; }
                }
                // If any field failed, the method returns before InsertOrUpdateThenPost, so
                // nothing is posted.
                if (errors.Count > 0) return errors;
                ComCrudHelper.InsertOrUpdateThenPost(_unity, obj, true,
                    "card.update " + kind + " code='" + code + "'");
                return errors;
            }
            finally
            {
                ComCrudHelper.ReleaseSilently(obj);
            }
        }, cancellationToken).ConfigureAwait(false);

        if (setErrors.Count > 0)
        {
            // Only fields that have a recorded error become rejected; all other entries keep their
            // status.
            var rejected = changes.Select(c =>
            {
                if (!setErrors.TryGetValue(c.Field, out var err)) return c;
                // Yazma alan bazında reddedildi; Post çağrılmadı, kart değişmedi. Atomiktir.
                return c with
                {
                    Status = "rejected",
                    Reason = "LObjects alani kabul etmedi: " + err,
                };
            }).ToList();
            _logger.LogWarning("card.update {Kind} {Code}: {Count} alan yazilamadi, kart degismedi.",
                kind, code, setErrors.Count);
            return new CardPatchResult
            {
                Success = false, Found = true, LogicalRef = logicalRef, Code = code,
                Written = false, Changes = rejected,
                ErrorMessage = $"{setErrors.Count} alan LObjects'te yazilamadi; kart degistirilmedi " +
                    "(teshis: lobjects.diag.inspect " + dataType + ").",
            };
        }

        // Okuma taze bağlantıdan; aynı DataObject thread affinity'sini bozmamak için worker dışı.
        var after = await ReadCardValuesAsync(table, logicalRef.Value, presentColumns, cancellationToken).ConfigureAwait(false);
        // Entries not marked "changed" pass through unchanged. For a written field, Same compares
        // the re-read value with the requested one; a null Reason means it matched. A column
        // missing from the snapshot yields null for got.
        var finalChanges = changes.Select(c =>
        {
            if (c.Status != "changed") return c;
            after.TryGetValue(c.Field, out var got);
            bool same = LobjectsCardPatch.Same(map[c.Field], got, c.New);
            return c with { Verified = got, Reason = same ? null : $"Dogrulama: Logo'daki deger '{got}' (beklenen '{c.New}')." };
        }).ToList();
        // Any mismatch makes Success false. For example, 3 fields written with 1 read back
        // differently gives Success false and a message counting 1.
        int mismatch = finalChanges.Count(c => c.Status == "changed" && c.Reason is not null);
        _logger.LogInformation("card.update {Kind} {Code}: {Written} alan yazildi, {Mismatch} dogrulama farki.",
            kind, code, toWrite.Count, mismatch);
        return new CardPatchResult
        {
            Success = mismatch == 0, Found = true, LogicalRef = logicalRef, Code = code,
            Written = true, Changes = finalChanges,
            ErrorMessage = mismatch == 0 ? null
                : $"{mismatch} alan yazildi ama Logo'da farkli okundu (teshis: lobjects.diag.inspect {dataType} {logicalRef}).",
        };
    }

    /// <summary>Tabloyu var olduğu alanlarla okur.</summary>
    private async Task<Dictionary<string, string?>> ReadCardValuesAsync(
        string table, long logicalRef, List<string> columns, CancellationToken ct)
    {
        var result = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // With no columns, no query runs and the empty dictionary is returned.
        if (columns.Count == 0) return result;
        // Column names are bracketed; the table name is interpolated as given.
        string sql = $"SELECT {string.Join(", ", columns.Select(c => "[" + c + "]"))} FROM {table} WHERE LOGICALREF = @r";
        await foreach (var row in _logoSql!.QueryAsync(sql, new[] { ErpSqlParameter.Of("@r", logicalRef, System.Data.DbType.Int64) }, ct: ct).ConfigureAwait(false))
        {
            foreach (var col in columns)
                result[col] = row.TryGetValue(col, out var v) ? LobjectsCardPatch.SqlText(v) : null;
            // Only the first row is read. If no row matches, the dictionary stays empty.
            break;
        }
        return result;
    }
}
