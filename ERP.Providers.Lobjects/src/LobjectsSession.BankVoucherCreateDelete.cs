/*
 * Creates bank vouchers and deletes them, checking the database state after each write. Creation
 * first runs a precheck and writes nothing if anything is missing. It then posts the voucher
 * through `_sta.Submit` and resolves the voucher's logical reference. Next it reads the header and
 * lines back and verifies them against the request. If any hard check fails, it deletes the new
 * voucher through `DeleteBankVoucherAsync`. Deletion refuses a voucher whose TrCode differs from
 * the request and counts leftover rows afterwards.
 */
using System.Globalization;
using ERP.Core.Contracts;
using ERP.Core.Exceptions;
using ERP.Providers.Lobjects.Mapping;
using ERP.Shared.Contracts.Ipc;
using Microsoft.Extensions.Logging;

namespace ERP.Providers.Lobjects;

internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    public async Task<BankVoucherCreateResult> CreateBankVoucherAsync(BankVoucherRequest request, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);
        EnsureSqlHelper();
        // The precheck's missing list decides whether writing happens at all. `program.Item1` and
        // `legKodu` are passed on to `Verify`, and the fourth value is discarded.
        var (missing, program, legKodu, _) = await PrecheckBankVoucherAsync(request, cancellationToken).ConfigureAwait(false);
        if (missing.Count > 0) return new BankVoucherCreateResult { Success = false, ErrorMessage = $"Yazilmadi — {string.Join(" | ", missing)}" };
        var number = LobjectsBankVoucher.Number(request.Number);
        // The write delegate fills `written` and `skipped` while it runs. Because of that, a
        // failed write still returns whatever was recorded before the exception, deduplicated.
        var written = new List<string>();
        var skipped = new List<string>();
        long? logicalRef;
        string posted;
        // Only `ErpProviderException` is turned into a failed result here. Any other exception
        // from the write propagates to the caller.
        try
        {
            (logicalRef, posted) = await _sta.Submit($"lobjects.bank_voucher.create[{number}]",
                () => WriteBankVoucherViaBnCardImportDoc(number, request, written, skipped), cancellationToken).ConfigureAwait(false);
        }
        catch (ErpProviderException ex)
        {
            _logger.LogWarning("bank_voucher.create {No} yazilmadi: {Hata}", number, ex.Message);
            return new BankVoucherCreateResult { Success = false, Number = number, Written = Dedup(written), Skipped = Dedup(skipped), ErrorMessage = ex.Message };
        }
        // Unless the normalized request number is "~", it replaces the number returned by the
        // write. With "~" the write's own result is kept for the lookup and the result.
        if (number != "~") posted = number;
        // ---- RESOLVE + DOGRULA + AUTO-UNDO (Post edildikten sonra, tek doğru guard) ----
        if (!logicalRef.HasValue && !string.IsNullOrWhiteSpace(posted))
            logicalRef = await LookupBankVoucherRefAsync(posted, request.TrCode, cancellationToken).ConfigureAwait(false);
        // A missing or non-positive reference returns failure without any undo. The voucher may
        // already exist, so the message tells the user to check rather than write it again.
        if (!logicalRef.HasValue || logicalRef.Value <= 0)
            return new BankVoucherCreateResult { Success = false, Number = posted, Written = Dedup(written), Skipped = Dedup(skipped), ErrorMessage = $"Banka fisi Post edildi ama LOGICALREF okunamadi — Logo'da FICHENO ile kontrol edin (yeniden YAZMAYIN)." };
        var info = await ReadBankVoucherAsync(logicalRef.Value, cancellationToken).ConfigureAwait(false);
        // The per-line byte counts and flags are read separately so that `Verify` can check
        // line-level fields, not only the header.
        var (byteCounts, dtFlags) = await ReadBankVoucherLineRefsAsync(logicalRef.Value, cancellationToken).ConfigureAwait(false);
        // `hard` failures cause a rollback, while `soft` ones only come back as warnings. `checks`
        // collects the check results.
        var (hard, soft, checks) = LobjectsBankVoucher.Verify(request, info, program.Item1, legKodu, byteCounts, dtFlags);
        _logger.LogInformation("bank_voucher.create {No} ref {Ref}: {Kritik} kritik / {Uyari} uyari; yazilan {Yazilan}, atlanan {Atlanan}",
            posted, logicalRef, hard.Count, soft.Count, written.Count, skipped.Count);
        if (hard.Count > 0)
        {
            // The undo goes through the public delete path, so it repeats the TrCode comparison
            // and the residue counting. The delete's checks are appended to the creation checks,
            // and `AutoDeleted` is set only when the delete succeeds.
            var undo = await DeleteBankVoucherAsync(new BankVoucherKeyRequest { LogicalRef = logicalRef, TrCode = request.TrCode }, cancellationToken).ConfigureAwait(false);
            return new BankVoucherCreateResult
            {
                Success = false,
                LogicalRef = logicalRef,
                Number = posted,
                Written = Dedup(written),
                Skipped = Dedup(skipped),
                Checks = checks.Concat(undo.Checks).ToArray(),
                Warnings = soft,
                AutoDeleted = undo.Success,
                ErrorMessage = undo.Success
                    ? $"Dogrulama tutmadi → fis otomatik silindi: {string.Join(" | ", hard)}"
                    : $"Dogrulama tutmadi, fis SILINEMEDI (geri alma ile tekrar deneyin): {string.Join(" | ", hard)} · {undo.ErrorMessage}",
            };
        }
        return new BankVoucherCreateResult
        {
            Success = true,
            LogicalRef = logicalRef,
            Number = posted,
            Written = Dedup(written),
            Skipped = Dedup(skipped),
            Checks = checks,
            Warnings = soft,
        };
    }

    public async Task<BankVoucherDeleteResult> DeleteBankVoucherAsync(BankVoucherKeyRequest request, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);
        EnsureSqlHelper();
        var logicalRef = await ResolveBankVoucherRefAsync(request, cancellationToken).ConfigureAwait(false);
        if (!logicalRef.HasValue || logicalRef.Value <= 0)
            return new BankVoucherDeleteResult { Success = false, ErrorMessage = "Banka fisi bulunamadi." };
        var info = await ReadBankVoucherAsync(logicalRef.Value, cancellationToken).ConfigureAwait(false);
        // This comparison guards against deleting a voucher of a different type that happens to
        // resolve from the key.
        if (info.TrCode != request.TrCode)
            return new BankVoucherDeleteResult
            {
                Success = false,
                ErrorMessage = string.Create(CultureInfo.InvariantCulture, $"Fis turu {info.TrCode} istenen {request.TrCode} degil — silinmedi."),
            };
        // The line references are captured before deletion, because once the header is gone the
        // residue query could not find the line rows any other way.
        var lineRefs = info.Lines.Select(l => l.LogicalRef).ToList();
        try
        {
            await _sta.Submit($"lobjects.bank_voucher.delete[{logicalRef}]",
                () => DeleteBankVoucherCore(logicalRef.Value), cancellationToken).ConfigureAwait(false);
        }
        catch (ErpProviderException ex)
        {
            return new BankVoucherDeleteResult { Success = false, ErrorMessage = ex.Message };
        }
        var (fiches, lines, clLines) = await CountBankVoucherResidueAsync(logicalRef.Value, lineRefs, cancellationToken).ConfigureAwait(false);
        var checks = new List<string>
        {
            (fiches == 0 ? "✓ " : "✗ ") + $"silme sonrasi BNFICHE {fiches}",
            (lines == 0 ? "✓ " : "✗ ") + $"silme sonrasi BNFLINE artigi {lines}",
            (clLines == 0 ? "✓ " : "✗ ") + $"silme sonrasi CLFLINE (MODULENR 7) artigi {clLines}",
        };
        var clean = fiches == 0 && lines == 0 && clLines == 0;
        return new BankVoucherDeleteResult
        {
            Success = clean,
            Checks = checks,
            ErrorMessage = clean ? null : "Silme basarili dondu ama artik var: " + string.Join(", ", checks.Where(c => c.StartsWith('✗'))),
        };
    }
}
