using System.Data;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ERP.Core.Contracts;
using ERP.Core.Data;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;
using ERP.Providers.Lobjects.Worker;

namespace ERP.Providers.Lobjects;

/// <summary>
/// Logo Object Interface bir Unity oturumunu saran ERP oturumu.
///
/// Logo Unity yalniz tek-thread (STA/COM) disiplinine sahip oldugundan tum
/// CRUD islemleri <see cref="StaWorker"/> uzerinden serilestirilir; async
/// cagri sozlesmesi asenkron kalir.
/// </summary>
internal sealed partial class LobjectsSession : IErpSession
{
    /// Son satir bos ise (CHARCODEREF = 0) onu dondurur; degilse yeni satir ekler ve onu dondurur.
    private static object NextLine(dynamic lines)
    {
        // Reuses a trailing blank line (CHARCODEREF equal to 0) so repeated calls never stack
        // empty lines; any other value, or a read failure, appends a new line.
        var count = (int)lines.Count;
        if (count > 0)
        {
            var last = LineAt(lines, count - 1);
            long charCodeRef;
            try
            {
                charCodeRef = Convert.ToInt64(last.FieldByName("CHARCODEREF").Value, CultureInfo.InvariantCulture);
            }
            catch
            {
                // -1 never equals 0, so an unreadable CHARCODEREF always leads to appending a
                // fresh line instead of reusing the last one.
                charCodeRef = -1L;
            }
            if (charCodeRef == 0L)
                return last;
        }

        // AppendLine is tried first; Append is the fallback when the collection does not expose
        // AppendLine, and an exception from Append propagates.
        try
        {
            lines.AppendLine();
        }
        catch
        {
            lines.Append();
        }

        // The appended line is assumed to be last, so its index is Count - 1 read after the
        // append.
        return LineAt(lines, (int)lines.Count - 1);
    }

    private static object LineAt(dynamic lines, int i)
    {
        // The indexed Item(i) call is tried first and the indexer is the fallback; both are
        // zero-based here, as NextLine passes count - 1.
        try
        {
            return lines.Item(i);
        }
        catch
        {
            return lines[i];
        }
    }

    private static string Ozet(Exception ex)
    {
        // Calls through dynamic COM wrap the real error in TargetInvocationException, so the inner
        // message is the one worth reporting.
        var source = ex is TargetInvocationException tie && tie.InnerException is not null
            ? tie.InnerException
            : ex;
        var message = source.Message.ReplaceLineEndings(" ");
        // Messages are flattened to one line and cut at 400 characters, so a 1000-character
        // message becomes 400 characters plus "...".
        if (message.Length <= 400)
            return message;
        return message.Substring(0, 400) + "...";
    }

    private static void Release(object data)
    {
        // Non-COM and null objects are ignored; release failures are swallowed so cleanup never
        // masks the original error.
        if (data != null && Marshal.IsComObject(data))
        {
            try
            {
                Marshal.FinalReleaseComObject(data);
            }
            catch
            {
            }
        }
    }

    public async Task<ErpResult<ErpSalesInvoice>> GetSalesInvoiceByNumberAsync(string number, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(number);
        EnsureSqlHelper();

        var schema = await ResolveSalesInvoiceSchemaAsync(Firm.Number, Period.Number, cancellationToken).ConfigureAwait(false);
        var headerSql =
            "SELECT " + LobjectsSalesInvoiceMapper.HeaderSelectColumns(schema.HeaderTime, schema.CurrSelDetails, schema.TrCurrRate) + " " +
            LobjectsSalesInvoiceMapper.HeaderFromClause(Firm.Number, Period.Number) + " " +
            "WHERE INV.FICHENO = @no";

        var prov = LobjectsSalesInvoiceMapper.BuildProvenance(_capabilities);

        ErpRow? header = null;
        // Only the first row is used; the parameterized @no keeps the invoice number out of the
        // SQL text.
        await foreach (var row in _logoSql!.QueryAsync(
                           headerSql,
                           new[] { ErpSqlParameter.Of("@no", number, DbType.AnsiString) },
                           maxRows: 15,
                           cancellationToken: cancellationToken)
                       .ConfigureAwait(false))
        {
            header = row;
            break;
        }
        // A missing invoice is reported as a failed result, not an exception.
        if (header is null)
        {
            return ErpResult<ErpSalesInvoice>.Fail(
                $"Sales invoice bulunamadi: number='{number}' firm={Firm.Number} period={Period.Number}");
        }

        var logicalRef = header.GetAs<long>("LOGICALREF");

        var lines = await ReadInvoiceLinesAsync(logicalRef, cancellationToken).ConfigureAwait(false);

        return ErpResult<ErpSalesInvoice>.Ok(
            LobjectsSalesInvoiceMapper.FromHeaderRow(header, lines, prov));
    }

#if false // QuerySalesInvoicesAsync ikinci kopya; kullanilan: LobjectsSession.ItemAndSalesInvoiceQueries.cs
    public async IAsyncEnumerable<ErpSalesInvoice> QuerySalesInvoicesAsync(
        ErpSalesInvoiceFilter filter,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        EnsureSqlHelper();
        var schema = await ResolveSalesInvoiceSchemaAsync(Firm.Number, Period.Number, cancellationToken).ConfigureAwait(false);

        var where = new List<string>();
        var parameters = new List<ErpSqlParameter>();
        BuildSalesInvoiceFilter(filter, where, parameters, schema.HasLogicalRef);

        var prov = LobjectsSalesInvoiceMapper.BuildProvenance(_capabilities);
        var whereClause = where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : string.Empty;

        var headerSql =
            "SELECT " + LobjectsSalesInvoiceMapper.HeaderSelectColumns(schema.HeaderTime, schema.CurrSelDetails, schema.TrCurrRate) + " " +
            LobjectsSalesInvoiceMapper.HeaderFromClause(Firm.Number, Period.Number) +
            whereClause +
            " ORDER BY INV.DATE_ DESC, INV.FICHENO DESC";

        // Headers are fully read before any line query runs, so the header reader is closed before
        // the detail queries start.
        var invoiceWithRefs = new List<(ErpSalesInvoice Invoice, long LogicalRef)>();
        // MaxRows: filter.Top varsa top; yoksa Logo full scan flood korumasi.
        var headerMax = filter.Top.GetValueOrDefault(ErpSqlHelper.MaxRecordCountObjects);
        await foreach (var row in _logoSql!.QueryAsync(headerSql, parameters, maxRows: headerMax)
                           .ConfigureAwait(false))
        {
            // The header query is not given the token, so cancellation is checked once per row
            // here.
            cancellationToken.ThrowIfCancellationRequested();
            var logicalRef = row.GetAs<long>("LOGICALREF");
            var invoice = LobjectsSalesInvoiceMapper.FromHeaderRow(row, new List<ErpSalesInvoiceLine>(), prov);
            invoiceWithRefs.Add((invoice, logicalRef));
        }

        // Bounded fan-out: semaphore ile en fazla 5 eszamanli detay sorgusu.
        using var sem = new SemaphoreSlim(5);
        // Every invoice starts a task, but at most 5 hold the semaphore and query lines at the
        // same time.
        var tasks = invoiceWithRefs.Select(async pair =>
        {
            await sem.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var detailMax = filter.MaxDetailRows;
                return (pair.Invoice, Lines: await ReadInvoiceLinesAsync(pair.LogicalRef, cancellationToken, detailMax).ConfigureAwait(false));
            }
            finally
            {
                sem.Release();
            }
        });

        // WhenAll keeps input order, so results follow the header ORDER BY (newest date first);
        // nothing is yielded until every line query finishes.
        var results = await Task.WhenAll(tasks).ConfigureAwait(false);
        foreach (var (invoice, lines) in results)
        {
            // A new invoice is built because the header-only one was created with an empty line
            // list.
            yield return new ErpSalesInvoice
            {
                Provenance         = invoice.Provenance,
                Number             = invoice.Number,
                Date               = invoice.Date,
                TranslationCode    = invoice.TranslationCode,
                ArpCode            = invoice.ArpCode,
                Currency           = invoice.Currency,
                ExchangeRate       = invoice.ExchangeRate,
                Status             = invoice.Status,
                Description        = invoice.Description,
                SubUnitSetCode     = invoice.SubUnitSetCode,
                SalesmanCode       = invoice.SalesmanCode,
                BranchCode         = invoice.BranchCode,
                WarehouseCode      = invoice.WarehouseCode,
                ResponsibilityCode = invoice.ResponsibilityCode,
                Lines              = lines,
            };
        }
    }
#endif

    public async Task<ErpResult<ErpSalesInvoice>> CreateSalesInvoiceAsync(ErpSalesInvoice invoice, CancellationToken cancellationToken)
    {
        return await UpsertSalesInvoiceAsync(invoice, forceCreate: true, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ErpResult<ErpSalesInvoice>> UpdateSalesInvoiceAsync(ErpSalesInvoice invoice, CancellationToken cancellationToken)
    {
        return await UpsertSalesInvoiceAsync(invoice, forceCreate: false, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ErpResult> DeleteSalesInvoiceAsync(string number, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(number);
        EnsureSqlHelper();

        // The logical reference is resolved by SQL before the COM work, so a missing invoice fails
        // without touching the worker.
        var existingRef = await LookupSalesInvoiceLogicalRefAsync(number, cancellationToken).ConfigureAwait(false);
        if (existingRef is null)
            return ErpResult.Fail($"SalesInvoice bulunamadi: number='{number}' firm={Firm.Number} period={Period.Number}");

        // COM objects may only be touched on the single STA worker, so creation, delete and
        // release all run inside this one submitted job.
        await _sta.Submit($"lobjects.sales_invoice.delete[{number}]", () =>
        {
            var inv = _unity.NewDataObject(19);
            try
            {
                ComCrudHelper.ReadDeletePost(_unity, inv, existingRef.Value, $"sales_invoice number='{number}'");
            }
            finally
            {
                // Runs even when the delete throws, so the COM data object is released on every
                // path.
                ComCrudHelper.ReleaseSilently(inv);
            }
        }, cancellationToken).ConfigureAwait(false);

        return ErpResult.Ok(ErpResultKind.Deleted);
    }

    private async Task<long?> LookupSalesInvoiceLogicalRefAsync(string number, CancellationToken cancellationToken)
    {
        var sql = "SELECT TOP 1 LOGICALREF FROM " + LobjectsTableNames.Invoice(Firm.Number, Period.Number) + " WHERE FICHENO = @no";
        return await _logoSql!.ExecuteScalarAsync<long?>(
            sql,
            new[] { ErpSqlParameter.Of("@no", number, DbType.AnsiString) },
            maxRows: 10,
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }
}
