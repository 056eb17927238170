/*
 * Carries out Logo writes for bank vouchers, invoice line patches, item sub-records and sales
 * invoices, and recomputes sales order totals in SQL. The COM work follows one pattern: create a
 * data object, start it new or read an existing record, fill fields through writers or mappers,
 * post it, read back LOGICALREF or the fiche number, and release the object in a finally block.
 * The async members check disposal and run lookups first, then hand the COM steps to the STA queue
 * through _sta.Submit. Optional field failures are gathered into shared written and skipped lists
 * instead of stopping the write.
 */
using ERP.Core.Data;
using ERP.Core.Exceptions;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;
using ERP.Shared.Contracts.Ipc;
using Microsoft.Extensions.Logging;

namespace ERP.Providers.Lobjects;

/// <summary>
/// Parçaların çağırıp hiçbir parçada bulunmayan oturum üyeleri; çağıranlarından ve komşu
/// parçalardaki aynı işlerden yazıldı.
/// </summary>
internal sealed partial class LobjectsSession
{
    /// <summary>Banka fişini (veri nesnesi 24) STA üzerinde yazar; LOGICALREF ve Logo'nun verdiği fiş numarasını döner.</summary>
    private (long? LogicalRef, string Posted) WriteBankVoucherViaBnCardImportDoc(
        string number, BankVoucherRequest request, List<string> written, List<string> skipped)
    {
        // The object is created before the try, so once it exists the finally releases it on every
        // path, including a failed post.
        dynamic data = _unity.NewDataObject(LobjectsBankVoucher.DataObjectType);
        try
        {
            ComCrudHelper.NewSafely(data);
            // The header writer keeps the default order, trying the SQL column name before any XML
            // names.
            LobjectsBankVoucher.ApplyHeader(new LobjectsFieldWriter(data.DataFields, written, skipped), request);
            foreach (BankVoucherLineRequest line in request.Lines)
            {
                var lineFields = LobjectsDataAccess.AppendNewLine(data);
                // Each line is appended first and then written XML-name-first; header and line
                // writers share the same written and skipped lists, so the caller gets one
                // combined record in write order.
                LobjectsBankVoucher.ApplyLine(new LobjectsFieldWriter(lineFields, written, skipped, preferXml: true), request, line);
            }
            // The false flag posts an insert; the label carries the number into any error text.
            ComCrudHelper.InsertOrUpdateThenPost(_unity, data, false, "bank_voucher.create no='" + number + "'");
            return ((long?)ComCrudHelper.TryReadLogicalRef(data), (string)ComCrudHelper.TryReadFicheNo(data));
        }
        finally
        {
            ComCrudHelper.ReleaseSilently(data);
        }
    }

    /// <summary>Banka fişini LOGICALREF ile okuyup siler (STA üzerinde çağrılır).</summary>
    private void DeleteBankVoucherCore(long logicalRef)
    {
        dynamic data = _unity.NewDataObject(LobjectsBankVoucher.DataObjectType);
        try
        {
            // Reads the voucher by LOGICALREF, deletes it and posts; the label names the ref for
            // error text.
            ComCrudHelper.ReadDeletePost(_unity, data, logicalRef, $"bank_voucher.delete ref={logicalRef}");
        }
        finally
        {
            ComCrudHelper.ReleaseSilently(data);
        }
    }

    /// <summary>
    /// Banka fişini iptal eder (<see cref="BankVoucherCancelState"/>) ve sonucu fişi yeniden okuyup
    /// <c>CANCELLED</c> ile doğrular; silme sonucu biçiminde döner.
    /// </summary>
    public async Task<BankVoucherDeleteResult> CancelBankVoucherAsync(BankVoucherKeyRequest request, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);
        EnsureSqlHelper();
        var bfRef = await ResolveBankVoucherRefAsync(request, cancellationToken).ConfigureAwait(false);
        // A missing, zero or negative ref returns a failure without queuing any COM work.
        if (!bfRef.HasValue || bfRef.Value <= 0)
            return new BankVoucherDeleteResult { Success = false, ErrorMessage = "Banka fisi bulunamadi." };
        var state = new BankVoucherCancelState { session = this, logicalRef = bfRef, written = [] };
        try
        {
            // Only ErpProviderException becomes a failed result; any other exception from Run
            // propagates to the caller.
            await _sta.Submit($"lobjects.bank_voucher.cancel[{bfRef}]", state.Run, cancellationToken).ConfigureAwait(false);
        }
        catch (ErpProviderException ex)
        {
            return new BankVoucherDeleteResult { Success = false, ErrorMessage = ex.Message };
        }
        // Success comes from re-reading the voucher, not from Run finishing: a post that returns
        // without error but leaves CANCELLED unset still yields Success false with the mismatch
        // message.
        var info = await ReadBankVoucherAsync(bfRef.Value, cancellationToken).ConfigureAwait(false);
        // Each written field becomes an entry prefixed with a dot, followed by one check entry
        // marked ✓ or ✗; two written fields give three entries.
        return new BankVoucherDeleteResult
        {
            Success = info.Cancelled,
            Checks = [.. state.written.Select(w => "· " + w), (info.Cancelled ? "✓ " : "✗ ") + "BNFICHE.CANCELLED 1"],
            ErrorMessage = info.Cancelled ? null : "Iptal Post edildi ama CANCELLED 1 olmadi.",
        };
    }

    /// <summary>İptal işinin girdileri: oturum, fişin LOGICALREF'i ve yazılan alanların listesi.</summary>
    private sealed partial class BankVoucherCancelState
    {
        /// <summary>
        /// Set when the state is built in CancelBankVoucherAsync; written starts empty and its
        /// entries end up in Checks.
        /// </summary>
        public LobjectsSession session = null!;
        public long? logicalRef;
        public List<string> written = null!;
    }

    /// <summary>
    /// Fatura satırlarının hesap/merkez/proje kodlarını karşılaştırır; <paramref name="dryRun"/>
    /// değilse değişenleri faturaya yazar, Logo'dan yeniden okuyup doğrular.
    /// </summary>
    private async Task<InvoiceLinePatchResult> PatchInvoiceLinesAsync(
        InvoiceLinePatchRequest request, bool dryRun, bool isRevert, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);
        EnsureSqlHelper();
        // A null or empty line list fails before the invoice is looked up.
        if (request.Lines is null || request.Lines.Count == 0)
            return FailedInvoiceLinePatch("Guncellenecek satir verilmedi.");
        var inv = await GetInvoiceStateAsync(request.InvoiceRef, cancellationToken).ConfigureAwait(false);
        if (inv is null)
            return FailedInvoiceLinePatch($"Fatura bulunamadi: ref={request.InvoiceRef}.");
        // The request number is trimmed on both sides but the stored number only at the end, and
        // the comparison is case-sensitive: " A12 " matches stored "A12   ", while "a12" does not.
        if (!string.IsNullOrWhiteSpace(request.InvoiceNumber) && !string.Equals(request.InvoiceNumber.Trim(), inv.Number?.TrimEnd(), StringComparison.Ordinal))
            return FailedInvoiceLinePatch($"Fatura no/ref uyusmuyor: ref {inv.Ref} numarasi '{inv.Number}', istenen '{request.InvoiceNumber}'.");
        // Cancelled invoices are rejected before their lines are read.
        if (inv.Cancelled)
            return FailedInvoiceLinePatch($"Fatura iptal edilmis: {inv.Number}.");

        // The current lines, keyed by Ref, feed the diff; ToDictionary throws if two lines share a
        // Ref.
        var lines = await ReadPatchLinesAsync(inv.Ref, cancellationToken).ConfigureAwait(false);
        var codeProblems = await ResolveCodeProblemsAsync(request.Lines, cancellationToken).ConfigureAwait(false);
        var (problem, _) = InvoiceLinePatchLookups(codeProblems, []);
        var changes = LobjectsInvoiceLinePatch.Diff(request.Lines, lines.ToDictionary(l => l.Ref), problem);
        var toWrite = changes.Where(c => c.Status == "changed").ToList();
        var result = new InvoiceLinePatchResult
        {
            Success = changes.All(c => c.Status != "rejected"),
            Found = true, InvoiceRef = inv.Ref, InvoiceNumber = inv.Number, TrCode = inv.TrCode,
            Accounted = inv.Accounted != 0, DryRun = dryRun, Changes = changes, HeaderProject = inv.Project,
        };
        // Dry runs, diffs with nothing changed and diffs with any rejected entry return here
        // unwritten, so one rejected line blocks every change.
        if (dryRun || toWrite.Count == 0 || !result.Success)
            return result;

        var written = new List<string>();
        var skipped = new List<string>();
        string? lineMatch;
        try
        {
            // On provider failure the result keeps the fields written and skipped before the
            // error, so a partial write stays visible to the caller.
            lineMatch = await PostLinesAsync(inv, lines, toWrite, null, written, skipped, cancellationToken).ConfigureAwait(false);
        }
        catch (ErpProviderException ex)
        {
            return result with { Success = false, WrittenFields = written, SkippedFields = skipped, ErrorMessage = ex.Message };
        }

        // Lines are re-read from Logo after posting, so each change is checked against the stored
        // values rather than against what was sent.
        var after = (await ReadPatchLinesAsync(inv.Ref, cancellationToken).ConfigureAwait(false)).ToDictionary(l => l.Ref);
        var (_, verify) = InvoiceLinePatchLookups(codeProblems, after);
        var final = changes.Select(verify).ToList();
        // A mismatch is a changed entry whose verified value is not Same as its new value; with
        // three changes and one read back differently, mismatch is 1, Success is false and the
        // message reports 1.
        int mismatch = final.Count(c => c.Status == "changed" && !LobjectsInvoiceLinePatch.Same(c.Verified, c.New));
        _logger.LogInformation("invoice_line.update {Ref}{Revert}: {Written} alan yazildi, {Mismatch} dogrulama farki.",
            inv.Ref, isRevert ? " (geri alma)" : "", toWrite.Count, mismatch);
        return result with
        {
            Success = mismatch == 0, Written = true, LineMatch = lineMatch, Changes = final,
            WrittenFields = written, SkippedFields = skipped,
            ErrorMessage = mismatch == 0 ? null : $"{mismatch} alan yazildi ama Logo'da farkli okundu.",
        };
    }

    /// <summary>
    /// Malzeme kartının alt kayıtlarını (STA üzerinde) yazar: satış/alış fiyatı (fiyat kartları) ve
    /// özellikleri çözülmüş varyantlar. Yazılamayan her alt kayıt atlananlara nedeniyle eklenir.
    /// </summary>
    private void WriteItemSubObjects(long itemRef, ErpItem item, Dictionary<long, string> charCodes, Dictionary<long, string> charVals,
        Dictionary<string, List<(long CharRef, long ValueRef)>> variantChars, List<string> skipped, List<string> skipDetails)
    {
        // Sales and purchase prices share one loop, with the flag picking the data object type,
        // the label and the price code; a null price writes nothing.
        foreach (var (sales, price) in new[] { (true, item.SalesPrice), (false, item.PurchasePrice) })
        {
            if (price is not { } p) continue;
            // A failed price card is recorded as skipped rather than thrown, so the other price
            // and the variants are still written.
            WriteSubObject(sales ? DoSalesPriceItem : DoPurchPriceItem, sales ? "SalesPrice" : "PurchasePrice", skipped, skipDetails, data =>
            {
                LobjectsDataAccess.SetFirst(data, LobjectsItemMapper.PriceCode(item.Code, sales), "CODE");
                LobjectsDataAccess.SetFirst(data, item.Code, "ITEM_CODE", "CARD_CODE");
                LobjectsDataAccess.SetFirst(data, itemRef, "CARDREF");
                // Casting the decimal price to double can drop digits that a decimal holds beyond
                // double precision.
                LobjectsDataAccess.SetFirst(data, (double)p, "PRICE");
            });
        }

        // One variant data object is written per variant code, each with its resolved
        // characteristic pairs.
        foreach (var (code, chars) in variantChars)
        {
            WriteSubObject(DoVariant, $"Variants:{code}", skipped, skipDetails, data =>
            {
                LobjectsDataAccess.SetFirst(data, code, "CODE");
                LobjectsDataAccess.SetFirst(data, itemRef, "ITEMREF");
                // If none of the three collection names exists, the thrown ErpProviderException is
                // caught by WriteSubObject and this variant is skipped.
                dynamic assigns = LobjectsDataAccess.TryGetSubLines(data, "VRNT_ASSIGNS", "CHARACTERISTICS", "CHAR_ASSIGNS")
                    ?? throw new ErpProviderException("VRNT_ASSIGNS koleksiyonu yok");
                foreach (var (charRef, valueRef) in chars)
                {
                    assigns.AppendLine();
                    var line = assigns[(int)assigns.Count - 1];
                    // A characteristic or value ref missing from these maps throws
                    // KeyNotFoundException, which WriteSubObject does not catch, so it escapes
                    // after the object is released.
                    LobjectsDataAccess.SetLineField(line, "CHARCODE", charCodes[charRef]);
                    LobjectsDataAccess.SetLineField(line, "CHARVALCODE", charVals[valueRef]);
                }
            });
        }

        // Barcodes are not written in this method; each one, when the list is non-null, is listed
        // as skipped with its reason.
        foreach (var barcode in item.Barcodes ?? [])
            Skip(skipped, skipDetails, $"Barcodes:{barcode}", "barkod birim satirina yazilmiyor");
    }

    /// <summary>Yeni bir veri nesnesini doldurup kaydeder; hata olursa alanı atlananlara ekler.</summary>
    private void WriteSubObject(int dataType, string field, List<string> skipped, List<string> skipDetails, Action<dynamic> fill)
    {
        dynamic data = _unity.NewDataObject(dataType);
        try
        {
            ComCrudHelper.NewSafely(data);
            fill(data);
            // Sub-records are always inserted, because the false flag selects insert.
            ComCrudHelper.InsertOrUpdateThenPost(_unity, data, false, field);
        }
        catch (ErpProviderException ex)
        {
            // Only ErpProviderException is turned into a skip; other exceptions propagate after
            // the finally releases the object.
            Skip(skipped, skipDetails, field, ex.Message);
        }
        finally
        {
            ComCrudHelper.ReleaseSilently(data);
        }
    }

    /// <summary>
    /// Satış faturasını (veri nesnesi 19) yazar: <paramref name="forceCreate"/> ise aynı numaralı
    /// fatura varken reddeder; değilse numara varsa günceller, yoksa ekler. Cari önce SQL ile aranır.
    /// </summary>
    private async Task<ErpResult<ErpSalesInvoice>> UpsertSalesInvoiceAsync(ErpSalesInvoice invoice, bool forceCreate, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(invoice);
        // Number and ArpCode must be non-blank; a blank value throws instead of returning a failed
        // result.
        ArgumentException.ThrowIfNullOrWhiteSpace(invoice.Number);
        ArgumentException.ThrowIfNullOrWhiteSpace(invoice.ArpCode);
        EnsureSqlHelper();
        // An unknown account returns a failure before the number lookup or any COM work.
        if (await LookupArpLogicalRefAsync(invoice.ArpCode, cancellationToken).ConfigureAwait(false) is null)
            return ErpResult<ErpSalesInvoice>.Fail($"ARP bulunamadi (ArpCode='{invoice.ArpCode}'); fatura atilamaz.");
        // "~" skips the number lookup, so such an invoice is always created and its number is read
        // back after posting.
        var existingRef = invoice.Number == "~" ? null : await LookupSalesInvoiceLogicalRefAsync(invoice.Number, cancellationToken).ConfigureAwait(false);
        if (forceCreate && existingRef is not null)
            return ErpResult<ErpSalesInvoice>.Fail($"SalesInvoice zaten var: number='{invoice.Number}' (Create reddedildi).");

        // Insert versus update depends only on whether the number already exists, not on
        // invoice.LogicalRef.
        var isUpdate = existingRef is not null;
        var prov = LobjectsSalesInvoiceMapper.BuildProvenance(_capabilities);
        var saved = await _sta.Submit($"lobjects.sales_invoice.upsert[{invoice.Number}]", () =>
        {
            dynamic data = _unity.NewDataObject(19);
            try
            {
                if (isUpdate) ComCrudHelper.ReadForUpdate(_unity, data, existingRef!.Value, $"sales_invoice number='{invoice.Number}'");
                else ComCrudHelper.NewSafely(data);
                LobjectsSalesInvoiceMapper.ApplyHeaderToLogo(data, invoice);
                // On update, existing lines are cleared only when new lines are given, so sending
                // zero lines updates the header and keeps the stored lines.
                if (isUpdate && invoice.Lines.Count > 0) LobjectsDataAccess.ClearLines(data);
                foreach (var line in invoice.Lines) LobjectsSalesInvoiceMapper.AppendLineToLogo(data, line);
                ComCrudHelper.InsertOrUpdateThenPost(_unity, data, isUpdate, $"sales_invoice number='{invoice.Number}'");
                // An update keeps the looked-up ref; a new record reads its LOGICALREF after
                // posting, and that value can be null.
                long? logicalRef = existingRef ?? ComCrudHelper.TryReadLogicalRef(data);
                // For "~", the posted fiche number replaces the placeholder; if it can't be read,
                // "~" stays as the number.
                var number = invoice.Number == "~" ? (string?)ComCrudHelper.TryReadFicheNo(data) ?? invoice.Number : invoice.Number;
                var issued = invoice with { Number = number, Provenance = prov, LogicalRef = logicalRef };
                // The extension goes into the bag that `with` shares with the input invoice, so
                // the caller's record sees it too.
                if (logicalRef is long fiche)
                    issued.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue { Name = "LOGICALREF", Kind = ErpFieldKind.LogicalRef, Origin = ErpFieldOrigin.Logo, Value = fiche };
                return issued;
            }
            finally
            {
                ComCrudHelper.ReleaseSilently(data);
            }
        }, cancellationToken).ConfigureAwait(false);
        // Kind tells the caller which path ran: Updated for an existing number, Created otherwise.
        return ErpResult<ErpSalesInvoice>.Ok(saved, isUpdate ? ErpResultKind.Updated : ErpResultKind.Created);
    }

    /// <summary>Siparişin satırlarını sırayla veri nesnesine ekler; stok referansları satırlarla aynı sıradadır.</summary>
    private static void SaveSalesOrderLineInto(dynamic unity, dynamic data, IReadOnlyList<ErpSalesOrderLine> lines, long?[] stockRefs)
    {
        // stockRefs[i] pairs with lines[i]; a shorter array throws IndexOutOfRangeException
        // partway through, after the earlier lines were appended.
        for (var i = 0; i < lines.Count; i++)
            LobjectsSalesOrderMapper.AppendLineToLogo(data, lines[i], stockRefs[i]);
    }

    /// <summary>
    /// Yazılan siparişin satır tutarlarını (LINENET = miktar x fiyat) ve başlık toplamlarını
    /// (GROSSTOTAL satır toplamı, NETTOTAL KDV dahil) STA'nın SQL işleminde yeniden hesaplar; onay
    /// <see cref="SqlTransactionHelper.SafeCommitTransactions"/> ile gelir.
    /// </summary>
    private void RecalcSalesOrderHeaderTotals(dynamic unity, long orderRef, string number)
    {
        // The transaction is opened on a new connection and left open; this method neither commits
        // nor rolls back.
        SqlTransactionHelper.Begin(_logoSql!.CreateConnection());
        var tx = SqlTransactionHelper.Current!;
        using var cmd = tx.Connection!.CreateCommand();
        cmd.Transaction = tx;
        var lines = LobjectsTableNames.OrFLine(Firm.Number, Period.Number);
        // Worked example: a line with AMOUNT 2, PRICE 10 and VAT 20 gets LINENET 20, and a header
        // with only that line gets GROSSTOTAL 20 and NETTOTAL 24. With no lines, COALESCE keeps
        // both totals at 0.
        cmd.CommandText =
            $"UPDATE {lines} SET LINENET = AMOUNT * PRICE WHERE ORDFICHEREF = @r; " +
            $"UPDATE {LobjectsTableNames.OrFiche(Firm.Number, Period.Number)} SET " +
            $"GROSSTOTAL = (SELECT COALESCE(SUM(LINENET), 0) FROM {lines} WHERE ORDFICHEREF = @r), " +
            $"NETTOTAL = (SELECT COALESCE(SUM(LINENET * (1 + VAT / 100)), 0) FROM {lines} WHERE ORDFICHEREF = @r) " +
            "WHERE LOGICALREF = @r";
        // This single @r parameter serves all four placeholders in the batch.
        var p = cmd.CreateParameter();
        p.ParameterName = "@r";
        p.Value = orderRef;
        cmd.Parameters.Add(p);
        // ExecuteNonQuery sums the rows from both UPDATEs, so zero means neither a line nor the
        // header matched; this case only logs a warning and does not throw.
        if (cmd.ExecuteNonQuery() == 0)
            _logger.LogWarning("sales_order {Number}: toplamlar yeniden hesaplanamadi (ref {Ref} yok).", number, orderRef);
    }

    /// <summary>
    /// Fatura numarası verildiyse ("~" değilse) aynı numaralı fatura var mı bakar; varsa hazır
    /// başarısız sonuç, yoksa null döner.
    /// </summary>
    private async Task<DispatchInvoiceCreateResult?> ValidateInvoiceNumberAsync(string number, CancellationToken ct)
    {
        // "~" carries no number to check, so it passes without a query.
        if (number == "~") return null;
        var count = await _logoSql!.ExecuteScalarAsync<int?>(
            $"SELECT COUNT(*) FROM {LobjectsTableNames.Invoice(Firm.Number, Period.Number)} WHERE FICHENO = @n",
            [ErpSqlParameter.Of("@n", number, System.Data.DbType.String)], 10, ct).ConfigureAwait(false);
        // A null count is treated as not found, so only a positive count returns the ready
        // failure.
        return count > 0 ? FailedDispatchInvoiceCreate($"Fatura numarasi {number} zaten kullaniliyor.") : null;
    }
}
