/*
 * Undoes an invoice that was created from dispatch rows, then re-reads those rows to confirm they
 * were left standing and unbilled. A read-only SQL probe decides whether the invoice still exists.
 * If it does, the undo runs as one job on the STA queue inside a retry loop, and the path depends
 * on the invoice's DATA_REFERENCE: without one it is hard-deleted, with one it is cancelled by
 * setting CANCELLED and posting. A second COM read after either path decides the reported outcome.
 * The dispatch rows are read before the undo as a gate and again afterwards for verification.
 */
using System.Data;
using System.Runtime.CompilerServices;
using ERP.Core.Contracts;
using ERP.Core.Data;
using ERP.Core.Exceptions;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Shared.Contracts.Ipc;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using ERP.Providers.Lobjects.Mapping;

namespace ERP.Providers.Lobjects;

/// <summary>Logo Objects implementation of the mutation surface.</summary>
internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    /// <summary>An async stream that fails with <see cref="ErpUnsupportedFeatureException" /> on first read.</summary>
    private static async IAsyncEnumerable<T> UnsupportedStream<T>(ErpFeature feature)
    {
        // The await makes this an async iterator, so the exception is raised on the first
        // MoveNextAsync and not when the stream is created.
        await Task.CompletedTask.ConfigureAwait(false);
        throw new ErpUnsupportedFeatureException(feature);
#pragma warning disable CS0162
        // This unreachable yield is what turns the method into an iterator.
        yield break;
#pragma warning restore CS0162
    }

    /// <summary>
    /// The per-content-kind dispatch-invoice undo on the STA: resolve the invoice, undo it, then re-read
    /// and verify every dispatch row (verify-after-undo).
    /// </summary>
    public async Task<DispatchInvoiceUndoResult> UndoDispatchInvoiceAsync(
        DispatchInvoiceUndoRequest request, CancellationToken cancellationToken)
    {
        // The disposal and null checks run before anything else, so a bad call fails before any
        // SQL or COM work starts.
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);
        EnsureSqlHelper();

        string kind;
        try
        {
            // An unrecognised kind comes back as a failed result rather than an exception.
            kind = LobjectsDispatchInvoice.Kind(request.Kind);
        }
        catch (ArgumentException exception)
        {
            return new DispatchInvoiceUndoResult
            {
                Success = false,
                Outcome = "failed",
                ErrorMessage = exception.Message
            };
        }

        // A null ref list is treated as empty, so the gate and the verification both see zero
        // rows.
        var dispatchRefs = request.DispatchRefs ?? [];
        var checks = new List<string>();

        // negative gate: dispatches that point at ANOTHER invoice stay intact
        var before = await ReadDispatchesAsync(dispatchRefs, cancellationToken).ConfigureAwait(false);
        // Rows with a null or zero InvoiceRef count as unlinked. For example, with request 500 and
        // one dispatch linked to 700, the method returns "failed" with the untouched rows and
        // changes nothing.
        var otherInvoices = before
            .Where(d => d.InvoiceRef is > 0 && d.InvoiceRef != request.InvoiceRef)
            .ToList();
        if (otherInvoices.Count > 0)
        {
            return new DispatchInvoiceUndoResult
            {
                Success = false,
                Outcome = "failed",
                Dispatches = before,
                ErrorMessage = $"Irsaliye(ler) baska faturaya bagli ({string.Join(", ", otherInvoices.Select(d => $"{d.Number}→{d.InvoiceRef}"))}); fatura {request.InvoiceRef} silinmedi."
            };
        }

        // A null scalar means no row matched, and the probe gives up after 10 seconds.
        var invoiceExists = await _logoSql!.ExecuteScalarAsync<long?>(
            $"SELECT TOP 1 LOGICALREF FROM {LobjectsTableNames.Invoice(Firm.Number, Period.Number)} WHERE LOGICALREF = @r",
            [ErpSqlParameter.Of("@r", request.InvoiceRef, DbType.Int64)],
            commandTimeoutSeconds: 10, ct: cancellationToken).ConfigureAwait(false);

        string outcome;
        string? errorMessage = null;
        // An invoice that is already gone skips the undo, but its dispatch rows are still verified
        // below.
        if (invoiceExists is null)
        {
            outcome = "missing";
            checks.Add($"Fatura ref {request.InvoiceRef} zaten yok.");
        }
        else
        {
            var dataType = LobjectsDispatchInvoice.InvoiceDataObjectType(kind);

            (string Outcome, string? Error) undo = await _sta.Submit<(string Outcome, string? Error)>($"lobjects.dispatch_invoice.undo[{request.InvoiceRef}]", () =>
            {
                // Counts tries across the loop; only transient SQL errors below
                // UndoAttempts loop again, every other path returns.
                var attempts = 0;
                for (; ; )
                {
                    attempts++;
                    // The probe is declared outside the try so that the catch and finally blocks
                    // can release the COM object.
                    dynamic? probe = null;
                    try
                    {
                        probe = _unity.NewDataObject(dataType);
                        if (!(bool)probe.Read((int)request.InvoiceRef))
                        {
                            return ("failed",
                                $"Fatura {request.InvoiceRef} OBJECTREF'i {dataType} olarak cozulmedi.");
                        }

                        // A null DATA_REFERENCE is converted as 0, which sends the invoice to the
                        // hard-delete path.
                        int dataReference = Convert.ToInt32(probe.DataFields.FieldByName("DATA_REFERENCE").Value ?? 0, System.Globalization.CultureInfo.InvariantCulture);

                        // documents without a data reference go straight to the data-object path
                        bool hard;
                        (string Outcome, string? Error) structureUndo;
                        if (dataReference <= 0)
                        {
                            hard = true;
                            structureUndo = UndoDataObjectFirst((object)probe, request.InvoiceRef);
                        }
                        else
                        {
                            hard = false;
                            structureUndo = UpdateStructureFirst((object)probe);
                        }

                        // the hard delete is verified against a re-read, not decided inside the catch
                        dynamic reread = _unity.NewDataObject(dataType);
                        bool afterHard;
                        // The re-read is released even when Read throws.
                        try { afterHard = (bool)reread.Read((int)request.InvoiceRef); }
                        finally { ComCrudHelper.ReleaseSilently(reread); }
                        // A hard delete that still reads back has failed. The helper's error is
                        // used if there is one, otherwise a generic message.
                        if (hard && afterHard)
                        {
                            return ("failed",
                                structureUndo.Error ?? $"Fatura {request.InvoiceRef} sabit silme sonrasi hala okunuyor.");
                        }

                        // The outcome comes only from the re-read: a readable invoice reports
                        // "cancelled" and an unreadable one reports "deleted".
                        return (afterHard ? "cancelled" : "deleted", null);
                    }
                    catch (NotSupportedException exception)
                    {
                        // NotSupportedException is never retried.
                        return ("failed", exception.Message);
                    }
                    catch (SqlException exception) when (attempts < UndoAttempts && IsTransient(exception))
                    {
                        ComCrudHelper.ReleaseSilently(probe);
                        continue;
                    }
                    catch (Exception exception)
                    {
                        // Any other error, including a transient SQL error on the third attempt,
                        // becomes "failed" with the exception type name as a prefix.
                        return ("failed", $"{exception.GetType().Name}: {exception.Message}");
                    }
                    finally
                    {
                        ComCrudHelper.ReleaseSilently(probe);
                    }
                }
            }, cancellationToken).ConfigureAwait(false);

            outcome = undo.Outcome;
            errorMessage = undo.Error;
            checks.Add($"Fatura ref {request.InvoiceRef}: {outcome}");
        }

        // verify-after-undo on re-read dispatch rows — hard-deleted or summary-cancelled invoices must
        // leave intact, unbilled, uninvoiced dispatch rows
        var after = await ReadDispatchesAsync(dispatchRefs, cancellationToken).ConfigureAwait(false);
        // The rows are re-read after the undo, so verification sees the committed state rather
        // than the snapshot taken before it.
        var problems = LobjectsDispatchInvoice.VerifyAfterUndo(dispatchRefs, after);
        checks.AddRange(problems);
        // The summary line is added only when there were refs to check and no problems were found.
        if (problems.Count == 0 && dispatchRefs.Count > 0)
        {
            checks.Add("Irsaliyeler duruyor ve faturalanmamis (BILLED=0, INVOICEREF=0).");
        }

        // "deleted" and "missing" succeed only when verification found no problems. "cancelled"
        // succeeds even with problems, and "failed" never succeeds. For example, "missing" with
        // one problem gives false.
        var success = outcome is "deleted" or "missing"
            ? problems.Count == 0
            : outcome == "cancelled";

        _logger.LogInformation("dispatch_invoice.undo {Kind} ref {Ref}: {Outcome}, {Problems} sorun.",
            kind, request.InvoiceRef, outcome, problems.Count);

        return new DispatchInvoiceUndoResult
        {
            Success = success,
            Outcome = outcome,
            Dispatches = after,
            Checks = checks,
            ErrorMessage = errorMessage ?? (problems.Count == 0 ? null : string.Join(" | ", problems))
        };
    }

    /// <summary>Geçici SQL hatasında (kilitlenme kurbanı, zaman aşımı) geri almanın deneme sayısı.</summary>
    private const int UndoAttempts = 3;

    /// <summary>
    /// 1205 is the SQL Server deadlock-victim error, and -2 is the client command timeout.
    /// </summary>
    private static bool IsTransient(SqlException ex) => ex.Number is 1205 or -2;

    /// <summary>Veri referansı olmayan faturayı veri nesnesinden siler (Read + Delete + Post).</summary>
    private (string Outcome, string? Error) UndoDataObjectFirst(dynamic invoice, long invoiceRef)
    {
        try
        {
            ComCrudHelper.ReadDeletePost(_unity, invoice, invoiceRef, $"dispatch_invoice.undo ref={invoiceRef}");
            return ("deleted", null);
        }
        catch (ErpProviderException ex)
        {
            return ("failed", ex.Message);
        }
    }

    /// <summary>Veri referanslı faturayı yapısıyla iptal eder: CANCELLED = 1 yazılıp kaydedilir.</summary>
    private (string Outcome, string? Error) UpdateStructureFirst(dynamic invoice)
    {
        try
        {
            // The flag is written on the invoice object that was read, and the posted record is
            // then kept rather than removed.
            LobjectsDataAccess.SetShorthand(invoice, "CANCELLED", 1);
            ComCrudHelper.InsertOrUpdateThenPost(_unity, invoice, true, "dispatch_invoice.undo cancel");
            return ("cancelled", null);
        }
        catch (ErpProviderException ex)
        {
            return ("failed", ex.Message);
        }
    }
}
