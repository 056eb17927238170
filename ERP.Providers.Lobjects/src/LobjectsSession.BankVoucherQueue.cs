/*
 * Creates and deletes bank vouchers through a COM data object. Each operation runs its COM work
 * inside a delegate passed to _queue.InvokeAsync and releases the object in a finally block.
 * Create writes the header fields, then one appended line per request line, commits and posts, and
 * reads the logical reference and fiche number back into the result. Delete reads by reference,
 * deletes and posts. Both return Ok = true once the queued work finishes without an exception.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ERP.Core.Contracts;
using ERP.Providers.Lobjects.Mapping;
using ERP.Shared.Contracts.Ipc;

namespace ERP.Providers.Lobjects;

internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    /// <summary>
    /// <c>bank_voucher.create</c> over IPC.
    ///
    /// Runs on the STA queue (<c>StaNoQueue.InvokeAsync</c>) and uses
    /// <c>ComCrudHelper</c> for the data object's lifetime.
    ///
    /// Writes the header, then one appended line per request line, and
    /// commits with <c>InsertOrUpdateThenPost</c>.
    /// </summary>
    public async Task<BankVoucherCreateResult> BankVoucherCreate(BankVoucherRequest request)
    {
        // The header writer and every line writer share these two lists, so all field outcomes
        // collect in one place.
        var written = new List<string>();
        var skipped = new List<string>();
        string number = null!;

        (long? logicalRef, string number) result = await _queue.InvokeAsync(() =>
        {
            dynamic data = _unity.NewDataObject(24);
            try
            {
                ComCrudHelper.NewSafely(data);

                var header = new LobjectsFieldWriter(data.DataFields, written, skipped);
                LobjectsBankVoucher.ApplyHeader(header, request);

                // The header is written before any line. A request with no lines skips the loop
                // and still commits a header-only voucher.
                foreach (BankVoucherLineRequest line in request.Lines)
                {
                    var lineFields = LobjectsDataAccess.AppendNewLine(data);
                    // Line writers pass preferXml: true; the header writer does not.
                    var lw = new LobjectsFieldWriter(lineFields, written, skipped, preferXml: true);
                    LobjectsBankVoucher.ApplyLine(lw, request, line);
                }

                ComCrudHelper.InsertOrUpdateThenPost(_unity, data, false,
                    "bank_voucher.create no='" + number + "'");

                // The reference and number are read after posting, before the finally block
                // releases the object.
                long? lref = (long?)ComCrudHelper.TryReadLogicalRef(data);
                string fno = (string)ComCrudHelper.TryReadFicheNo(data);
                return (lref, fno);
            }
            finally
            {
                // This runs on success and on any exception thrown by a write or post.
                ComCrudHelper.ReleaseSilently(data);
            }
        });

        return new BankVoucherCreateResult
        {
            Ok = true,
            BankVoucherRef = result.logicalRef,
            Number = result.number,
        };
    }

    /// <summary>
    /// <c>bank_voucher.delete</c> over IPC: reads the voucher by its
    /// logical reference, deletes it and posts, on the STA queue.
    /// </summary>
    public async Task<LobjectsWriteResult> BankVoucherDelete(BankVoucherDeleteRequest request)
    {
        long? r = request.BankVoucherRef;

        await _queue.InvokeAsync(() =>
        {
            dynamic data = _unity.NewDataObject(24);
            try
            {
                ComCrudHelper.ReadDeletePost(_unity, data, r.Value,
                    $"bank_voucher.delete ref={r}");
            }
            finally
            {
                ComCrudHelper.ReleaseSilently(data);
            }
        });

        // The result returns the requested reference rather than a value read back from the
        // object.
        return new LobjectsWriteResult { Ok = true, LogicalRef = r.Value };
    }
}
