/*
 * Creates a Logo dispatch (irsaliye) record through the object layer, then confirms it with SQL
 * reads. The request is validated first, and failures come back as unsuccessful results instead of
 * exceptions. On the STA thread a data object gets header fields and one item line per request
 * line. It is then posted, its LOGICALREF and fiche number are read, and it is released. If the
 * reference is empty but a number came back, a SQL query looks the reference up by number and
 * TRCODE. A second query reads which project the stored header carries, and success depends only
 * on ending with a positive reference.
 */
using System.Data;
using System.Globalization;
using ERP.Core.Contracts;
using ERP.Core.Data;
using ERP.Core.Exceptions;
using Microsoft.Extensions.Logging;
using ERP.Providers.Lobjects.Mapping;
using ERP.Shared.Contracts.Ipc;

namespace ERP.Providers.Lobjects;

internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    // ---------- Pooled Logo object writes ----------

    public async Task<DispatchCreateResult> CreateDispatchAsync(
        DispatchCreateRequest request, CancellationToken cancellationToken)
    {
        // Disposal and the null request are checked before anything else, so no later step runs on
        // a disposed session or a null request.
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);
        EnsureSqlHelper();

        string kind;
        try
        {
            // An ArgumentException from the kind conversion becomes a failed result carrying its
            // message, so callers see it in ErrorMessage rather than as a thrown error.
            kind = LobjectsDispatchInvoice.Kind(request.Kind);
        }
        catch (ArgumentException ex)
        {
            return new DispatchCreateResult { Success = false, ErrorMessage = ex.Message };
        }
        // A whitespace-only account code counts as missing; these checks return before anything is
        // sent to Logo.
        if (string.IsNullOrWhiteSpace(request.ArpCode))
            return new DispatchCreateResult { Success = false, ErrorMessage = "Cari kodu bos." };
        if (request.Lines == null || request.Lines.Count == 0)
            return new DispatchCreateResult { Success = false, ErrorMessage = "Irsaliye satiri yok." };

        // TRCODE: istek > varsayilan. Baslik projesi zorunluysa (Logo 32563) istekle verilmeli.
        var dataType = LobjectsDispatchInvoice.DispatchDataObjectType(kind);
        // A non-null TrCode from the request wins; otherwise the default for the kind is used, and
        // the same value is reused in the fallback lookup below.
        var trCode = request.TrCode ?? LobjectsDispatchInvoice.DefaultDispatchTrCode(kind);
        var number = LobjectsDispatchInvoice.Number(request.Number);
        // With no date given, today's local date is used; it is later written as midnight of that
        // day.
        var date = request.Date ?? DateOnly.FromDateTime(DateTime.Today);
        var headerProject = LobjectsDispatchInvoice.DispatchHeaderProject(request);
        // Both lists are filled by the field writers inside the STA lambda and read after the
        // await to build the check strings.
        var written = new List<string>();
        var skipped = new List<string>();

        // These are assigned only when the STA call succeeds; the catch branch returns, so they
        // are always set when used below.
        long? newRef;
        string? actualNumber;
        try
        {
            // LOGICALREF ve numara ayni STA cagrisi icinde okunur.
            var logicalRefAndNumber = await _sta.Submit<(long? logicalRef, string? actualNumber)>(
                $"lobjects.dispatch.create[{request.ArpCode}]", () =>
                {
                    // A fresh data object is made for each call, and the finally block releases it
                    // even when posting throws.
                    var dataObject = _unity.NewDataObject(dataType);
                    try
                    {
                        ComCrudHelper.NewSafely(dataObject);
                        LobjectsDataAccess.SetShorthand(dataObject, "TYPE", trCode);
                        LobjectsDataAccess.SetShorthand(dataObject, "NUMBER", number);
                        LobjectsDataAccess.SetShorthand(dataObject, "DATE", date.ToDateTime(TimeOnly.MinValue));
                        LobjectsDataAccess.SetShorthand(dataObject, "ARP_CODE", request.ArpCode.Trim());
                        // Optional header fields are written only when non-blank, and always
                        // trimmed.
                        if (!string.IsNullOrWhiteSpace(request.DocumentNumber))
                            LobjectsDataAccess.SetShorthand(dataObject, "DOC_NUMBER", request.DocumentNumber.Trim());
                        if (!string.IsNullOrWhiteSpace(request.Note))
                            LobjectsDataAccess.SetShorthand(dataObject, "NOTES1", request.Note.Trim());

                        // Baslik projesi yalnizca verildiyse yazilir.
                        if (headerProject != null)
                            new LobjectsFieldWriter(dataObject.DataFields, written, skipped).Write(
                                "baslik.PROJECT", headerProject, required: true,
                                resolveTable: LobjectsDispatchInvoice.HeaderProjectXml, preferXml: true);

                        // rowNo is 1-based and only labels project writes; for example, the third
                        // line's project is recorded as "satir 3.PROJECT".
                        var rowNo = 0;
                        foreach (var line in request.Lines!)
                        {
                            rowNo++;
                            var itemTransaction = LobjectsDataAccess.AppendNewLine(dataObject);
                            // Every line is written with TYPE 0; quantity, price and VAT rate are
                            // converted to double, and price and VAT only when present.
                            LobjectsDataAccess.SetLineField(itemTransaction, "TYPE", 0);
                            LobjectsDataAccess.SetLineField(itemTransaction, "MASTER_CODE", line.ItemCode.Trim());
                            LobjectsDataAccess.SetLineField(itemTransaction, "QUANTITY", (double)line.Quantity);
                            if (line.Price is { } price)
                                LobjectsDataAccess.SetLineField(itemTransaction, "PRICE", (double)price);
                            if (line.VatRate is { } vat)
                                LobjectsDataAccess.SetLineField(itemTransaction, "VAT_RATE", (double)vat);
                            if (!string.IsNullOrWhiteSpace(line.UnitCode))
                                LobjectsDataAccess.SetLineField(itemTransaction, "UNIT_CODE", line.UnitCode.Trim());
                            if (!string.IsNullOrWhiteSpace(line.ProjectCode))
                                new LobjectsFieldWriter(itemTransaction, written, skipped, preferXml: true).Write(
                                    $"satir {rowNo}.PROJECT", line.ProjectCode.Trim(), required: true,
                                    resolveTable: LobjectsDispatchInvoice.LineProjectXml, preferXml: false);
                        }

                        // Only an ErpProviderException whose message IsProjectRequired matches is
                        // caught below; any other failure from posting propagates to the caller.
                        ComCrudHelper.InsertOrUpdateThenPost(_unity, dataObject, false,
                            $"dispatch.create {kind} arp='{request.ArpCode}'");

                        // The reference and number are read while the object is still alive,
                        // before the finally block releases it.
                        var logicalRef = (long?)ComCrudHelper.TryReadLogicalRef(dataObject);
                        var ficheNo = (string?)ComCrudHelper.TryReadFicheNo(dataObject);
                        return (logicalRef, ficheNo);
                    }
                    finally
                    {
                        ComCrudHelper.ReleaseSilently(dataObject);
                    }
                },
                cancellationToken).ConfigureAwait(false);
            newRef = logicalRefAndNumber.logicalRef;
            actualNumber = logicalRefAndNumber.actualNumber;
        }
        catch (ErpProviderException ex) when (LobjectsDispatchInvoice.IsProjectRequired(ex.Message))
        {
            // The message tells "no project anywhere" apart from "header project rejected" by
            // whether one was sent, and appends the provider's text after " · ".
            return new DispatchCreateResult
            {
                Success = false,
                ErrorMessage = "Logo proje kodu istiyor (32563 «Proje Kodu bilgisi girilmelidir»): irsaliye "
                               + (headerProject == null
                                   ? "basliginda ve satirlarinda proje yok — proje kodu verin."
                                   : $"baslik projesi '{headerProject}' kabul edilmedi.")
                               + $" · {ex.Message}"
            };
        }

        // Ref secondary resolve: Logo's LOGICALREF read after posting can come back empty even when the FICHENO is right.
        if (!newRef.HasValue && !string.IsNullOrWhiteSpace(actualNumber))
        {
            // This SQL runs outside the STA call.
            newRef = await _logoSql.ExecuteScalarAsync<long?>(
                $"SELECT TOP 1 LOGICALREF FROM {LobjectsTableNames.StFiche(Firm.Number, Period.Number)} WHERE FICHENO = @n AND TRCODE = @t ORDER BY LOGICALREF DESC",
                [ErpSqlParameter.Of("@n", actualNumber, DbType.AnsiString), ErpSqlParameter.Of("@t", trCode, DbType.Int32)],
                commandTimeoutSeconds: 10, cancellationToken).ConfigureAwait(false);
        }

        // Verification read: baslik projesi kabul edildi mi?
        string? actualProject = null;
        // newRef may come from the STA read or from the fallback query, which takes the highest
        // LOGICALREF when several rows share the number and TRCODE. The verification runs only for
        // a positive reference.
        if (newRef.HasValue && newRef.Value > 0)
        {
            await foreach (var probe in _logoSql.QueryAsync(
                               $"SELECT P.CODE AS PRJ FROM {LobjectsTableNames.StFiche(Firm.Number, Period.Number)} F " +
                               $"LEFT OUTER JOIN {LobjectsTableNames.Project(Firm.Number)} P ON P.LOGICALREF = F.PROJECTREF WHERE F.LOGICALREF = @r",
                               [ErpSqlParameter.Of("@r", newRef.Value, DbType.Int64)],
                               commandTimeoutSeconds: 10, cancellationToken: cancellationToken).ConfigureAwait(false))
            {
                // Only the first row is used; SQL NULL or DBNull gives null, and TrimEnd strips
                // trailing padding from the code, so "PRJ01   " becomes "PRJ01".
                actualProject = probe.TryGetValue("PRJ", out var value) && value is not null and not DBNull
                    ? Convert.ToString(value, CultureInfo.InvariantCulture)?.TrimEnd()
                    : null;
                break;
            }
        }

        // Checks are ordered as written fields, then skipped fields, then the header project line.
        var checks = written.Select(w => "yazilan: " + w).Concat(skipped.Select(s => "atlanan: " + s)).ToList();
        var headerCheck = LobjectsDispatchInvoice.VerifyHeaderProject(headerProject, actualProject);
        // When VerifyHeaderProject returns null, a plain line showing the stored project is added
        // instead, for example "baslik projesi: ''" when none was read.
        checks.Add(headerCheck ?? $"baslik projesi: '{actualProject}'");
        _logger.LogInformation(
            "dispatch.create {Kind} TRCODE {Tr}: {No} ref {Ref}, baslik projesi {Proje}",
            kind, trCode, actualNumber, newRef, actualProject ?? "-");

        // A record can be posted yet reported unsuccessful when no positive reference was found;
        // the message then asks for a manual check by FICHENO. With a positive reference,
        // ErrorMessage carries the header check result, which may be null.
        return new DispatchCreateResult
        {
            Success = newRef.HasValue && newRef.Value > 0,
            LogicalRef = newRef,
            Number = actualNumber,
            HeaderProject = actualProject,
            Checks = checks,
            ErrorMessage = newRef is > 0
                ? headerCheck
                : "Irsaliye yazildi ama LOGICALREF okunamadi (Logo'da FICHENO ile kontrol edin)."
        };
    }
}
