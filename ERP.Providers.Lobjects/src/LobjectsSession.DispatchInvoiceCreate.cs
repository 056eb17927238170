using System.Data;
using System.Globalization;
using ERP.Core.Contracts;
using Microsoft.Extensions.Logging;
using ERP.Core.Exceptions;
using ERP.Providers.Lobjects.Mapping;
using ERP.Providers.Lobjects.Worker;
using ERP.Shared.Contracts.Ipc;
using Microsoft.Data.SqlClient;

namespace ERP.Providers.Lobjects;

internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
#if false // ikinci kopya (baska DispatchDeleteRequest sekli); derlenen: .CardByCodeAndDispatchDelete
    public async Task<DispatchDeleteResult> DeleteDispatchAsync(DispatchDeleteRequest request, CancellationToken cancellationToken)
    {
        if (request.DispatchRefs == null || request.DispatchRefs.Count == 0)
            return new DispatchDeleteResult { Success = false, Outcomes = Array.Empty<DispatchDeleteOutcome>(), ErrorMessage = "DispatchRefs bos." };
        // Duplicates are removed and non-positive references are skipped. Processing stops at the
        // first failing reference, so any earlier references stay deleted.
        foreach (var r in request.DispatchRefs.Distinct())
        {
            if (r <= 0) continue;
            try
            {
                // The accounting package is reached only through the worker thread. Each reference
                // is a separate submission, tagged with its reference for tracing.
                await _sta.Submit<int>(
                    $"lobjects.dispatch.delete[{r}]",
                    () =>
                    {
                        const string ph = LobjectsDispatchDelete.DeletePh;
                        dynamic unity = _unity;
                        unity.Pack(0, "Field1", "", ""); unity.Pack(0, "Length1", "", "");
                        unity.Pack(0, "Field2", "Length2", "Value2", "");
                        unity.Pack(0, "Field3", "Length3", "Value3", "");
                        unity.Pack(0, "Field4", "Length4", "Value4", "");
                        // The reference is passed as a double among the numeric BillsSave
                        // arguments. A false return is turned into an exception carrying the
                        // package's last error.
                        bool ok = unity.BillsSave(ph, 0.0, 0.0, 0.0, 0.0, (double)r, 0.0, 0.0);
                        if (!ok)
                            throw new ErpProviderException($"BillsSave(PH={ph}) basarisiz ref={r}: {SafeGetLastError(_unity)}");
                        return 0;
                    }, cancellationToken).ConfigureAwait(false);
            }
            catch (ErpProviderException ex)
            {
                // Only provider errors become a failed result. Cancellation and other exceptions
                // pass on to the caller.
                return new DispatchDeleteResult { Success = false, Outcomes = Array.Empty<DispatchDeleteOutcome>(), ErrorMessage = $"[ref={r}] {ex.Message}" };
            }
        }
        return new DispatchDeleteResult { Success = true, Outcomes = Array.Empty<DispatchDeleteOutcome>() };
    }
#endif

    public async Task<DispatchInvoicePreviewResult> PreviewDispatchInvoiceAsync(
        DispatchInvoicePreviewRequest request, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);
        EnsureSqlHelper();
        string kind;
        try { kind = LobjectsDispatchInvoice.Kind(request.Kind); }
        catch (ArgumentException ex)
        {
            return new DispatchInvoicePreviewResult { Success = false, Dispatches = Array.Empty<DispatchInfo>(), ErrorMessage = ex.Message };
        }
        // A null reference list is treated as empty. The preview always allows several dispatches
        // on one invoice, while creation uses the request's AllowMulti setting.
        return await BuildPreviewAsync(kind, request.DispatchRefs ?? Array.Empty<long>(), true, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<DispatchInvoicePreviewResult> BuildPreviewAsync(
        string kind, IReadOnlyList<long> refs, bool allowMulti, CancellationToken ct)
    {
        var found = await ReadDispatchesAsync(refs, ct).ConfigureAwait(false);
        // Each distinct reference is matched to the row read for it, so the preview keeps the
        // caller's order and a repeated reference shows up only once.
        // A ref with no row stands as an empty header, which Problem reports as not found.
        var dispatches = refs.Distinct().Select(r => found.FirstOrDefault(x => x.LogicalRef == r) ?? new DispatchInfo { LogicalRef = r })
            .Select(d => d with { Problem = LobjectsDispatchInvoice.Problem(d, kind) }).ToList();
        var problems = LobjectsDispatchInvoice.RequestProblems(refs, dispatches, allowMulti).ToList();
        problems.AddRange(dispatches.Where(d => d.Problem != null).Select(d => $"Irsaliye {d.Number ?? d.LogicalRef.ToString(CultureInfo.InvariantCulture)}: {d.Problem}"));
        // Zero counts as "no type" and is left out, so only two different non-zero types make the
        // set mixed. The common type must be unique because a single invoice carries one TRCODE.
        if (dispatches.Select(x => x.TrCode).Distinct().Where(t => t > 0).Count() > 1)
            problems.Add("Irsaliye turleri karisik (ayni faturada tek TRCODE olmali).");
        return new DispatchInvoicePreviewResult
        {
            Success = problems.Count == 0 && dispatches.All(d => d.GrossTotal > 0),
            Dispatches = dispatches,
            Problems = problems,
            NetTotal = dispatches.Sum(d => d.NetTotal),
            VatTotal = dispatches.Sum(d => d.VatTotal),
            GrossTotal = dispatches.Sum(d => d.GrossTotal),
        };
    }

    public async Task<DispatchInvoiceCreateResult> CreateDispatchInvoiceAsync(
        DispatchInvoiceCreateRequest request, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);

        string kind;
        try { kind = LobjectsDispatchInvoice.Kind(request.Kind); }
        catch (ArgumentException ex) { return FailedDispatchInvoiceCreate(ex.Message); }

        if (request.DispatchRefs == null || request.DispatchRefs.Count == 0)
            return FailedDispatchInvoiceCreate("Faturalanacak irsaliye secilmedi.");
        if (request.Date is not { } invoiceDate)
            return FailedDispatchInvoiceCreate("Fatura tarihi girilmelidir.");

        EnsureSqlHelper();

        var preview = await BuildPreviewAsync(kind, request.DispatchRefs, request.AllowMultiDispatch, cancellationToken)
            .ConfigureAwait(false);
        if (!preview.Success)
            return FailedDispatchInvoiceCreate(string.Join(" ", preview.Problems));

        // The document number is checked before the invoice number is built and validated, so a
        // taken document number fails without a database lookup.
        try { LobjectsDispatchInvoice.EnsureInvoiceNumberAvailable(request.DocumentNumber); }
        catch (ArgumentException ex) { return FailedDispatchInvoiceCreate(ex.Message); }

        int multiType = LobjectsDispatchInvoice.CommonMultiType(preview.Dispatches);
        var refs = preview.Dispatches.Select(d => d.LogicalRef).ToList();
        string number = LobjectsDispatchInvoice.Number(request.Number ?? "");

        var numberCheck = await ValidateInvoiceNumberAsync(number, cancellationToken).ConfigureAwait(false);
        // A non-null result from the validation is already a complete failure response and is
        // returned unchanged.
        if (numberCheck != null) return numberCheck;

        _logger.LogDebug("mal_fatura ptype={Kind} mt={MultiType} orders=[{Refs}]", kind, multiType, string.Join(",", refs));

        var notes = LobjectsDispatchInvoice.Notes(request);
        long? invoiceRef = null;
        for (int i = 0; i < refs.Count; i++)
        {
            long dispatchRef = refs[i];
            // The last dispatch is tracked so that the header fields are written exactly once.
            bool last = i == refs.Count - 1;
            var logoFicheRef = await DispatchBillingAsync(dispatchRef, number, invoiceDate, request, notes, cancellationToken);
            logoFicheRef ??= (await ReadDispatchesAsync([dispatchRef], cancellationToken).ConfigureAwait(false)).FirstOrDefault()?.InvoiceRef;
            if (logoFicheRef == null || logoFicheRef.Value <= 0)
                return FailedDispatchInvoiceCreate($"Fatura header ref alinamadi (irsaliye ref {dispatchRef}).");
#if false // 009'un DispatchInvoiceCreateRequest'inde CariUdf/CariFatura yok
            var udfRaw = new Dictionary<string, object?>();
            if (request.CariUdf != null)
                foreach (var kv in request.CariUdf)
                    if (!string.IsNullOrWhiteSpace(kv.Key))
                        udfRaw[kv.Key.Trim().ToUpperInvariant()] = kv.Value;
            // The custom field map is rebuilt for every dispatch, but header fields are written
            // only after the last dispatch is billed, against the header reference that call
            // returned.
            if (!last) continue;
            if (udfRaw.Count == 0 && request.CariFatura == null)
            {
                if (trace.Enabled) trace.Log($"fatura_sonrasi: header#{logoFicheRef} icin UDF/cari alani yok");
                continue;
            }
            try
            {
                // A failure while writing header fields is logged and swallowed. The invoice is
                // already billed at this point, so the result still reports success.
                var wrote = await WriteHeaderDataPanelAsync(
                    kind, logoFicheRef.Value, udfRaw, request.CariFatura, 0,
                    LogoDataPanelLayout.CariFlng(request.CariFatura), cancellationToken);
                await WarnHeaderDuplicateRowsAsync(kind, logoFicheRef.Value, "fatura_sonrasi", trace, cancellationToken);
                if (!wrote.Applied && trace.Enabled)
                    trace.Log($"fatura_sonrasi: header#{logoFicheRef} icin UDF/cari yaz\u0131lamad\u0131");
            }
            catch (Exception ex)
            {
                if (trace.Enabled) trace.Log($"fatura_sonrasi: UDF/cari ba\u015far\u0131s\u0131z: {ex.Message}");
            }
        }
#endif
            invoiceRef = logoFicheRef;
        }
        return new DispatchInvoiceCreateResult { Success = true, InvoiceRef = invoiceRef, InvoiceNumber = number, NetTotal = preview.NetTotal, VatTotal = preview.VatTotal, GrossTotal = preview.GrossTotal };
    }

    private Task<long?> DispatchBillingAsync(
        long dispatchRef, string number, DateOnly date, DispatchInvoiceCreateRequest r, string[] notes, CancellationToken ct)
    {
        return _sta.Submit<long?>(
            $"lobjects.dispatch_invoice.billing[{dispatchRef}]",
            () =>
            {
                dynamic unity = _unity;
                bool ok;
                try
                {
                    // The checked cast throws OverflowException for references beyond the int
                    // range. That exception is caught below and rewrapped as a provider error.
                    ok = unity.DispatchBilling(checked((int)dispatchRef), number,
                        LobjectsDispatchInvoice.PackDate(date),
                        r.DocumentNumber ?? "", r.SpecialCode ?? "", r.AuthCode ?? "",
                        notes[0], notes[1], notes[2], notes[3], r.CheckRights);
                }
                catch (Exception ex)
                {
                    throw new ErpProviderException($"DispatchBilling hata (irsaliye ref {dispatchRef}): {ex.Message}", ex);
                }
                if (!(bool)ok)
                {
                    string code = "";
                    // Reading the error code must not hide the original failure, so any exception
                    // it raises is ignored and the code is left empty.
                    try { code = Convert.ToString(unity.GetLastError(), CultureInfo.InvariantCulture) ?? ""; } catch { }
                    throw new ErpProviderException(
                        $"DispatchBilling basarisiz (irsaliye ref {dispatchRef}): [{code}] {SafeGetLastError(_unity)}");
                }
                return default(long?);
            }, ct);
    }
}
