using System.Data;
using System.Threading;
using ERP.Core.Exceptions;
using ERP.Shared.Contracts.Ipc;
using Microsoft.Data.SqlClient;

namespace ERP.Providers.Lobjects;

internal sealed partial class LobjectsSession
{
    /// <summary>
    /// Var olan banka fisini iptal eder ve sonucu BNFICHE.CANCELLED 1 ile dogrular.
    /// </summary>
    public async Task<BankVoucherDeleteResult> DeleteBankVoucherAsync(
        BankVoucherKeyRequest request,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);
        EnsureSqlHelper();

        var bfRef = await ResolveBankVoucherRefAsync(request, cancellationToken).ConfigureAwait(false);
        // A null or non-positive reference returns a failure before any queued or database work
        // starts.
        if (!bfRef.HasValue || bfRef.Value <= 0)
            return new BankVoucherDeleteResult { Success = false, ErrorMessage = "Banka fisi bulunamadi." };

        // CancelLinkedDocument receives this list as well, so both it and the final step add
        // entries that are reported back.
        List<string> written = [];

        try
        {
            // The work label carries the reference, for example
            // "lobjects.bank_voucher.cancel[42]".
            await _sta.Submit($"lobjects.bank_voucher.cancel[{bfRef}]", () =>
            {
                // If an exception escapes before Commit, the scope is disposed without committing.
                using var sqlTx = SqlTransactionScope.BeginInContext(_connection!);
                var store = new Store(_connection!, sqlTx.Transaction);
                var objects = new ObjectsService(store, _db.Dialect);
                var txMgr = new TransactionManager(objects);
                var arp = LobjectsSessionManager.ArpCodeOrNull(_db.Arp);

                // The `using` limits these settings to the LoadObject call inside it.
                using (var cookies = new PragmaScope())
                {
                    cookies.Set("tx.changed_key", "trcode", bfRef.Value);
                    cookies.Set("tx.changed_delta", "recon", -99);
                    cookies.Set("tx.changed_recno", "-1");
                    cookies.Set("tx.changed_new_recno", "1");
                    objects.LoadObject("BNFICHE", bfRef.Value);
                }

                // Linked documents are cancelled before the voucher itself gets its cancelled
                // setting.
                foreach (int ln in BankVoucherLineRouter.LoadSignedByFicRef(objects, bfRef.Value))
                    CancelLinkedDocument(objects, txMgr, arp, written, ln);

                using (var cookies = new PragmaScope())
                {
                    cookies.Set("tx.changed_key", "trcode", bfRef.Value);
                    cookies.Set("tx.changed_delta", "cancelled", 1);
                    cookies.Set("tx.changed_recno", "-1");
                    cookies.Set("tx.changed_new_recno", "1");
                    objects.LoadObject("BNFICHE", bfRef.Value);
                }

                written.Add("BNFICHE.CANCELLED 1");
                // The frame is posted first, then the objects are saved, and only then is the
                // transaction committed.
                txMgr.PostPopFrame(UserRef);
                objects.Save();
                sqlTx.Commit();
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (ErpProviderException ex)
        {
            // Only ErpProviderException becomes a failed result; any other exception propagates to
            // the caller.
            return new BankVoucherDeleteResult { Success = false, ErrorMessage = ex.Message };
        }

        // Dogrulama: fisi tekrar oku, CANCELLED durumunu kontrol et.
        BankVoucherInfoResult info = await ReadBankVoucherAsync(bfRef.Value, cancellationToken).ConfigureAwait(false);
        // For example, written ["X", "BNFICHE.CANCELLED 1"] gives the checks "· X", "·
        // BNFICHE.CANCELLED 1" and "✓ BNFICHE.CANCELLED 1".
        BankVoucherDeleteResult result = new()
        {
            Success = info.Cancelled,
            Checks = [.. written.Select(w => "· " + w), (info.Cancelled ? "✓ " : "✗ ") + "BNFICHE.CANCELLED 1"],
        };
        // The message is set only when the re-read voucher is not cancelled.
        result.ErrorMessage = info.Cancelled ? null : "Iptal Post edildi ama CANCELLED 1 olmadi.";
        return result;
    }
}
