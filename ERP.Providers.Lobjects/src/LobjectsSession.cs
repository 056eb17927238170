using System.Data;
using System.Runtime.CompilerServices;
using ERP.Core.Contracts;
using ERP.Core.Data;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;
using ERP.Providers.Lobjects.Worker;
using Microsoft.Extensions.Logging;

namespace ERP.Providers.Lobjects;

/// <summary>Tek firma/donem IErpSession implementasyonu.</summary>
internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    // ARAPVoucher tarih/aciklama/satir kolonlari (tek sefer cozulur ve saklanir).
    private ArapSchema? _arapSchema;
    private string? _arpIdentityColumn;
    private bool _arpIdentityResolved;
    private readonly StaWorker _sta;
    private readonly dynamic _unity;
    private readonly LobjectsOptions _options;
    private readonly LobjectsCapabilities _capabilities;
    private readonly ILogger<LobjectsSession> _logger;
    private ErpSqlHelper? _logoSql;
    private int _disposed;
    private const int GlAccountDataType = 25;
    private const int GlVoucherDataType = 26;
    private GlVoucherSchema? _glVoucherSchema;
    private bool? _itemsHaveAuxilCode;
    internal const int DoMaterial = 0;
    internal const int DoPurchPriceItem = 11;
    internal const int DoSalesPriceItem = 13;
    internal const int DoVariant = 130;
    private SalesInvoiceSchema? _salesInvoiceSchema;
    private SalesOrderSchema? _salesOrderSchema;

    private async Task<ArapSchema> ResolveArapSchemaAsync(int firmNumber, int periodNumber, CancellationToken ct)
    {
        // The resolved column names are cached for the session's lifetime; the firm and period
        // arguments are ignored once a schema is stored, so one session must stay on one firm and
        // period.
        if (_arapSchema is not null) return _arapSchema;
        string fiche = LobjectsTableNames.ClFiche(firmNumber, periodNumber);
        string line = LobjectsTableNames.ClFLine(firmNumber, periodNumber);
        // Each column name is picked from a candidate list because the package's table layout can
        // differ between installations.
        string headerTime = await ResolveColumnAsync(fiche, LobjectsArapVoucherMapper.HeaderTimeCandidates, ct).ConfigureAwait(false);
        string headerGenExp = await ResolveColumnAsync(fiche, LobjectsArapVoucherMapper.HeaderGenExpCandidates, ct).ConfigureAwait(false);
        string lineParentRef = await ResolveColumnAsync(line, LobjectsArapVoucherMapper.LineParentRefCandidates, ct).ConfigureAwait(false);
        string lineNo = await ResolveColumnAsync(line, LobjectsArapVoucherMapper.LineNoCandidates, ct).ConfigureAwait(false);
        string lineAux = await ResolveColumnAsync(line, LobjectsArapVoucherMapper.LineAuxCodeCandidates, ct).ConfigureAwait(false);
        string lineDebit = await ResolveColumnAsync(line, LobjectsArapVoucherMapper.LineDebitCandidates, ct).ConfigureAwait(false);
        var schema = new ArapSchema(headerTime, headerGenExp, lineParentRef, lineNo, lineAux, lineDebit);
        _arapSchema = schema;
        return schema;
    }

    /// <inheritdoc />
    /// <remarks>
    /// ARAPVOUCHER modeli: LG_{NNN}_{PPPP}_CLFICHE basligi FICHENO ile okunur, satirlar
    /// LG_{NNN}_{PPPP}_CLFLINE uzerinden baslik LOGICALREF'i ile eklenir.
    /// </remarks>
    public async Task<ErpResult<ErpArapVoucher>> GetArapVoucherByNumberAsync(string number, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(number);
        EnsureSqlHelper();
        ArapSchema schema = await ResolveArapSchemaAsync(Firm.Number, Period.Number, cancellationToken).ConfigureAwait(false);
        string headerSql = $"SELECT {LobjectsArapVoucherMapper.HeaderSelectColumns(schema.HeaderTime, schema.HeaderGenExp)} "
            + $"{LobjectsArapVoucherMapper.HeaderFromClause(Firm.Number, Period.Number)} "
            + "WHERE F.FICHENO = @no";
        ErpProvenance prov = LobjectsArapVoucherMapper.BuildProvenance(_capabilities);

        ErpRow? header = null;
        // Only the first matching header is used; if several vouchers share the same FICHENO,
        // which one is returned depends on database order.
        await foreach (ErpRow row in _logoSql.QueryAsync(headerSql,
            new[] { ErpSqlParameter.Of("@no", number, DbType.AnsiString) },
            commandTimeoutSeconds: 15, cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            header = row;
            break;
        }

        if (header is null)
        {
            return ErpResult<ErpArapVoucher>.Fail(
                $"ARAPVoucher bulunamadi: number='{number}' firm={Firm.Number} period={Period.Number}");
        }

        // LOGICALREF links the header to its CLFLINE rows and is the key the COM object is read
        // by.
        long logicalRef = (long)header.GetAs<long>("LOGICALREF");
        IReadOnlyList<ErpArapVoucherLine> lines = await ReadArapVoucherLinesAsync(logicalRef, cancellationToken).ConfigureAwait(false);
        return ErpResult<ErpArapVoucher>.Ok(LobjectsArapVoucherMapper.FromHeaderRow(header, lines, prov));
    }

#if false // QueryArapVouchersAsync ikinci kopya (eslenecek mapper uyeleri yok); kullanilan: LobjectsSession.ArpAndArapVoucherQueries.cs
    /// <inheritdoc />
    public async IAsyncEnumerable<ErpArapVoucher> QueryArapVouchersAsync(
        ErpArapVoucherFilter filter,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(filter);
        EnsureSqlHelper();
        ArapSchema schema = await ResolveArapSchemaAsync(Firm.Number, Period.Number, cancellationToken).ConfigureAwait(false);

        // A negative Take is clamped to zero; null means no caller limit.
        int? take = filter.Take is { } t ? Math.Max(0, t) : null;
        // The database is asked for more rows than Take so an overflow can be detected: at least
        // 10, else twice Take, plus one. Take=3 gives 1+max(10,6)=11; Take=20 gives 41; Take=0
        // gives 11.
        int? databaseTake = take.HasValue ? 1 + Math.Max(10, take.Value * 2) : null;

        ErpSqlParameter[] parameters = LobjectsArapVoucherMapper.BuildQueryParameters(
            filter, databaseTake, out bool takeApplied);
        string sql = $"SELECT {LobjectsArapVoucherMapper.HeaderSelectColumns(schema.HeaderTime, schema.HeaderGenExp)} "
            + $"{LobjectsArapVoucherMapper.HeaderFromClause(Firm.Number, Period.Number)} "
            + $"{LobjectsArapVoucherMapper.BuildHeaderWhereClause(filter, databaseTake)}";
        ErpProvenance prov = LobjectsArapVoucherMapper.BuildProvenance(_capabilities);

        var headers = new List<ErpRow>();
        await foreach (ErpRow row in _logoSql.QueryAsync(
            sql, parameters, filter.CommandTimeoutSeconds, cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            headers.Add(row);
        }

        // With no Take this falls back to 1000; otherwise take already holds the caller's value
        // and is left unchanged. The extra database rows are only used for the overflow check
        // below, never emitted.
        take ??= databaseTake.HasValue ? Math.Max(databaseTake.Value - 1, 0) : 1000;
        bool hasExtraHeaders = headers.Count > take.Value;
        // If the mapper could not push the row limit into SQL, more headers than the window means
        // the result was not bounded, so it fails loudly instead of silently truncating.
        if (!takeApplied && hasExtraHeaders)
        {
            throw new InvalidOperationException(
                $"ARAPVOUCHER query result exceeded the bounded Take/1000 fallback window (Take={take.Value}, databaseTake={databaseTake}). Use provider-native scoped filters instead of expanding Lobjects Take limits.");
        }

        int emitted = 0;
        // All headers are buffered before any lines are read, so the header reader is closed
        // before the per-voucher line queries run on the same helper.
        foreach (ErpRow header in headers.Take(take.Value))
        {
            // This guard repeats the Take() bound and never fires while Take() limits the
            // sequence; it stays as a stop if that call is changed.
            if (emitted >= take.Value)
            {
                yield break;
            }

            long logicalRef = (long)header.GetAs<long>("LOGICALREF");
            IReadOnlyList<ErpArapVoucherLine> lines = await ReadArapVoucherLinesAsync(logicalRef, cancellationToken).ConfigureAwait(false);
            yield return LobjectsArapVoucherMapper.FromHeaderRow(header, lines, prov);
            emitted++;
        }
    }
#endif

    /// <summary>
    /// Fisi STA uzerinden Logo COM ile olusturur. '~' otomatik numara disinda ayni fis numarasi
    /// zaten varsa Create reddedilir.
    /// </summary>
    public async Task<ErpResult<ErpArapVoucher>> CreateArapVoucherAsync(ErpArapVoucher voucher, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(voucher);
        ArgumentException.ThrowIfNullOrWhiteSpace(voucher.Number);
        EnsureSqlHelper();

        for (var li = 0; li < voucher.Lines.Count; li++)
        {
            if (string.IsNullOrWhiteSpace(voucher.Lines[li].ArpCode))
            {
                return ErpResult<ErpArapVoucher>.Fail($"Satir #{voucher.Lines[li].LineNumber} ArpCode bos.");
            }
        }

        // "~" asks the package to assign the next number, so there is nothing to check for
        // duplicates; any other number is refused if a voucher already has it.
        if (voucher.Number != "~")
        {
            // This check runs before the STA call and is not atomic with the insert, so two
            // concurrent creates of the same number can both pass it.
            long? existingRef = await LookupArapVoucherLogicalRefAsync(voucher.Number, cancellationToken).ConfigureAwait(false);
            if (existingRef is not null)
            {
                return ErpResult<ErpArapVoucher>.Fail(
                    $"ARAPVoucher zaten var: number='{voucher.Number}' (Create reddedildi).");
            }
        }

        ErpProvenance prov = LobjectsArapVoucherMapper.BuildProvenance(_capabilities);
        // All COM work runs on the single STA worker thread because the automation objects must be
        // used from the apartment that created them.
        ErpArapVoucher created = await _sta.Submit<ErpArapVoucher>(
            $"lobjects.arap_voucher.create[{voucher.Number}]",
            () =>
            {
                // Data object type 31 is the customer/supplier voucher used by Create, Update and
                // Delete alike.
                dynamic dataObj = _unity.NewDataObject(31);
                try
                {
                    LobjectsArapVoucherMapper.ApplyHeaderToLogo(dataObj, voucher);

                    // An empty line list leaves the object's lines untouched rather than clearing
                    // them.
                    if (voucher.Lines.Count > 0)
                    {
                        LobjectsDataAccess.ClearLines(dataObj);
                        for (var i = 0; i < voucher.Lines.Count; i++)
                        {
                            LobjectsArapVoucherMapper.AppendLineToLogo(dataObj, voucher.Lines[i]);
                        }
                    }

                    ComCrudHelper.InsertOrUpdateThenPost(_unity, dataObj, true, $"arap_voucher number='{voucher.Number}'");

                    // The returned voucher is the caller's input with provenance attached, not a
                    // reread of what the package stored, so package-assigned values such as a "~"
                    // number are not reflected.
                    return voucher with { Provenance = prov };
                }
                finally
                {
                    // The COM object is released even when the mapping or post throws, so a failed
                    // call does not leak a reference.
                    ComCrudHelper.ReleaseSilently(dataObj);
                }
            },
            cancellationToken).ConfigureAwait(false);

        return ErpResult<ErpArapVoucher>.Ok(created, ErpResultKind.Created);
    }

    /// <summary>
    /// Numara ile bulunan fisi Logo COM uzerinden gunceller; satir verilmisse mevcut satirlar
    /// temizlenip yeniden yazilir.
    /// </summary>
    public async Task<ErpResult<ErpArapVoucher>> UpdateArapVoucherAsync(ErpArapVoucher voucher, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(voucher);
        ArgumentException.ThrowIfNullOrWhiteSpace(voucher.Number);
        EnsureSqlHelper();

        // Update locates the voucher by number, so the auto-number placeholder cannot identify
        // one.
        if (voucher.Number == "~")
        {
            return ErpResult<ErpArapVoucher>.Fail("Update icin '~' otomatik numara kullanilamaz; gercek fis numarasi verin.");
        }

        for (var li = 0; li < voucher.Lines.Count; li++)
        {
            if (string.IsNullOrWhiteSpace(voucher.Lines[li].ArpCode))
            {
                return ErpResult<ErpArapVoucher>.Fail($"Satir #{voucher.Lines[li].LineNumber} ArpCode bos.");
            }
        }

        long? existingRef = await LookupArapVoucherLogicalRefAsync(voucher.Number, cancellationToken).ConfigureAwait(false);
        if (existingRef is null)
        {
            return ErpResult<ErpArapVoucher>.Fail(
                $"ARAPVoucher bulunamadi: number='{voucher.Number}' firm={Firm.Number} period={Period.Number}");
        }

        ErpProvenance prov = LobjectsArapVoucherMapper.BuildProvenance(_capabilities);
        ErpArapVoucher updated = await _sta.Submit<ErpArapVoucher>(
            $"lobjects.arap_voucher.update[{voucher.Number}]",
            () =>
            {
                dynamic dataObj = _unity.NewDataObject(31);
                try
                {
                    // The existing record is loaded first so header fields the mapper does not set
                    // keep their stored values.
                    ComCrudHelper.ReadForUpdate(_unity, dataObj, existingRef.Value, $"arap_voucher number='{voucher.Number}'");

                    LobjectsArapVoucherMapper.ApplyHeaderToLogo(dataObj, voucher);

                    // Lines are replaced only when some are supplied; sending none keeps the
                    // existing lines.
                    if (voucher.Lines.Count > 0)
                    {
                        LobjectsDataAccess.ClearLines(dataObj);
                        for (var i = 0; i < voucher.Lines.Count; i++)
                        {
                            LobjectsArapVoucherMapper.AppendLineToLogo(dataObj, voucher.Lines[i]);
                        }
                    }

                    ComCrudHelper.InsertOrUpdateThenPost(_unity, dataObj, true, $"arap_voucher number='{voucher.Number}'");

                    ErpArapVoucher result = voucher with { Provenance = prov };
                    // The record key is exposed to the caller as a provider-only extension field.
                    result.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue
                    {
                        Name = "LOGICALREF",
                        Kind = ErpFieldKind.Int32,
                        Origin = ErpFieldOrigin.ProviderOnly,
                        Value = existingRef.Value
                    };
                    return result;
                }
                finally
                {
                    ComCrudHelper.ReleaseSilently(dataObj);
                }
            },
            cancellationToken).ConfigureAwait(false);

        return ErpResult<ErpArapVoucher>.Ok(updated, ErpResultKind.Updated);
    }

    /// <summary>Numara ile bulunan fisi Logo COM uzerinden siler.</summary>
    public async Task<ErpResult> DeleteArapVoucherAsync(string number, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(number);
        EnsureSqlHelper();

        // A missing voucher is reported as a failure result rather than treated as an
        // already-completed delete.
        long? existingRef = await LookupArapVoucherLogicalRefAsync(number, cancellationToken).ConfigureAwait(false);
        if (existingRef is null)
        {
            return ErpResult.Fail($"ARAPVoucher bulunamadi: number='{number}' firm={Firm.Number} period={Period.Number}");
        }

        await _sta.Submit(
            $"lobjects.arap_voucher.delete[{number}]",
            () =>
            {
                dynamic dataObj = _unity.NewDataObject(31);
                try
                {
                    ComCrudHelper.ReadDeletePost(_unity, dataObj, existingRef.Value, $"arap_voucher number='{number}'");
                }
                finally
                {
                    ComCrudHelper.ReleaseSilently(dataObj);
                }
            },
            cancellationToken).ConfigureAwait(false);
        return ErpResult.Ok(ErpResultKind.Deleted);
    }

    private async Task<long?> LookupArapVoucherLogicalRefAsync(string number, CancellationToken ct)
    {
        // TOP 1 returns null when no voucher has this number, which callers use as the "not found"
        // signal.
        string sql = $"SELECT TOP 1 LOGICALREF FROM {LobjectsTableNames.ClFiche(Firm.Number, Period.Number)} WHERE FICHENO = @no";
        return await _logoSql.ExecuteScalarAsync<long?>(sql,
            new[] { ErpSqlParameter.Of("@no", number, DbType.AnsiString) },
            commandTimeoutSeconds: 10, cancellationToken: ct).ConfigureAwait(false);
    }
}
