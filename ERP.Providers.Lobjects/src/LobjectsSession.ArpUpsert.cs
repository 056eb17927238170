/*
 * Creates or updates an ARP record in Logo through a COM data object and returns it with its
 * logical reference. Validation and the payment-plan and existing-code lookups run first over SQL,
 * before any COM call. The COM work runs as one job on the STA worker. It reads and posts an
 * existing record or posts a new one, then tags the result with provenance, the logical reference
 * and any fields the mapper skipped. If the worker could not read the reference, it is looked up
 * again over SQL by code, and the result kind follows whether a record existed beforehand.
 */
using ERP.Core.Contracts;
using ERP.Core.Exceptions;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;
using ERP.Providers.Lobjects.Worker;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace ERP.Providers.Lobjects;

/// <summary>
/// Logo .NET Objects oturumu — <see cref="StaWorker"/> uzerinde ÇALISAN COM ornegi.
/// COM cagrilari SADECE worker thread'inde dokunarak yapilir.
/// </summary>
internal sealed partial class LobjectsSession : IErpSession
{
    /// <summary>
    /// ARP (cari) upsert orchestrator'u.
    /// </summary>
    public async Task<ErpResult<ErpArp>> UpsertArpAsync(ErpArp arp, CancellationToken cancellationToken)
    {
        // The SQL helper must be ready here because both SQL lookups below run before the worker
        // job.
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(arp);
        ArgumentException.ThrowIfNullOrWhiteSpace(arp.Code);
        EnsureSqlHelper();

        // ─── TR vergi / TC kimlik numarasi dogrulamasi ───
        if (!LobjectsArpMapper.IsValidTrTaxNumber(arp.TaxNumber))
        {
            // A bad tax number comes back as a failed result, not an exception, and no SQL or COM
            // work has been done yet.
            return ErpResult<ErpArp>.Fail(
                $"Gecersiz TR vergi/kimlik numarasi: '{arp.TaxNumber}' (10-11 hane bekleniyor).",
                new[] { new ErpValidationError { Code = "tax_invalid", Message = "10-11 hane rakam", FieldName = nameof(arp.TaxNumber) } });
        }

        // ─── PayDef cozumleme (COM oncesi SQL helper kullan) ───
        long? paymentRef = null;
        // A null, empty or whitespace plan code leaves paymentRef null, and that null is what the
        // mapper receives.
        if (!string.IsNullOrWhiteSpace(arp.PaymentPlanCode))
        {
            // The code is trimmed before lookup, so " P01 " is searched as "P01".
            paymentRef = await LookupPayPlanRefAsync(arp.PaymentPlanCode.Trim(), cancellationToken)
                .ConfigureAwait(false);
            // An unknown plan stops the upsert before anything is written to Logo.
            if (paymentRef is null)
            {
                return ErpResult<ErpArp>.Fail(
                    $"Odeme plani bulunamadi: '{arp.PaymentPlanCode}' (firma {Firm.Number}).",
                    new[] { new ErpValidationError
                    {
                        Code = "payplan_missing",
                        Message = $"Logo'da bu kodla odeme plani yok",
                        FieldName = nameof(arp.PaymentPlanCode)
                    }});
            }
        }

        // ─── Bu kodla ARP var mi? Varsa update yapilir ───
        var existingRef = await LookupArpLogicalRefAsync(arp.Code, cancellationToken)
            .ConfigureAwait(false);

        // Provenance is built once outside the worker and captured by the closure.
        var prov = LobjectsArpMapper.BuildProvenance(_capabilities);
        // The choice between update and insert is fixed here from the SQL lookup and is not
        // rechecked on the worker.
        bool isUpdate = existingRef is not null;
        // The mapper appends the names of fields it could not apply to this list, which is read
        // after posting.
        var skipped = new List<string>();

        // Every COM call for this upsert stays inside this delegate so it runs on the worker
        // thread, and the label carries the ARP code.
        var upserted = await _sta.Submit(
            $"lobjects.arp.upsert[{arp.Code}]",
            () =>
            {
                // ARP veri nesnesi (COM UnityApp'ten)
                dynamic unity = _unity;
                // The data object is created before the try so the finally block can release it
                // whatever path the job takes.
                dynamic data = unity.NewDataObject(30 /* ARP_SCR */);
                try
                {
                    if (isUpdate)
                    {
                        // UPDATE — once Read ile kaydi yukle
                        bool read;
                        // A COM exception from Read is wrapped together with the reference that
                        // was being loaded.
                        try { read = (bool)data.Read(existingRef!.Value); }
                        catch (Exception ex) { throw new ErpProviderException($"Data.Read(ref={existingRef}) hata: {ex.Message}", ex); }

                        // If Read returns false the record was not loaded, so the error text comes
                        // from the application's last error.
                        if (!read)
                        {
                            throw new ErpProviderException(
                                $"Data.Read basarisiz code='{arp.Code}' ref={existingRef}: {SafeGetLastError(_unity)}");
                        }

                        // The mapper runs on the loaded record with isNew false and paymentRef,
                        // which may be null.
                        LobjectsArpMapper.ApplyToLogo(data, arp, skipped, paymentRef, isNew: false);

                        bool posted;
                        // An update is saved with Post, and false or an exception both become
                        // ErpProviderException.
                        try { posted = (bool)data.Post(); }
                        catch (Exception ex) { throw new ErpProviderException($"Data.Update hata: {ex.Message}", ex); }
                        if (!posted)
                        {
                            throw new ErpProviderException(
                                $"Data.Update basarisiz code='{arp.Code}': {ComCrudHelper.PostErrorDetail(data, _unity)}");
                        }
                    }
                    else
                    {
                        // INSERT — once New ile bos kayit olustur.
                        try { data.New(); } catch { /* non-fatal */ }

                        // The same mapper fills the new record, this time with isNew true.
                        LobjectsArpMapper.ApplyToLogo(data, arp, skipped, paymentRef, isNew: true);

                        bool posted;
                        try { posted = (bool)data.Post(); }
                        catch (Exception ex) { throw new ErpProviderException($"Data.Insert hata: {ex.Message}", ex); }

                        // On a false Post, the message includes detail read from the data object
                        // and the application.
                        if (!posted)
                        {
                            throw new ErpProviderException(
                                $"Data.Insert basarisiz code='{arp.Code}': {ComCrudHelper.PostErrorDetail(data, _unity)}");
                        }
                    }

                    // Ek Post cagrisi; hata yutulur.
                    try { data.Post(); } catch { /* non-lethal */ }

                    // Mevcut ref yoksa logicalref COM nesnesinden okunur.
                    var sqlRef = existingRef ?? (long?)ComCrudHelper.TryReadLogicalRef(data);

                    // Extensions entries below are added to this copy, which carries the new
                    // provenance.
                    var finalArp = arp with { Provenance = prov };
                    // An existing reference takes priority; for an insert, the reference is read
                    // from the COM object and the entry is left out if that read gives nothing.
                    if (sqlRef is { } lref)
                        finalArp.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue
                        {
                            Name = "LOGICALREF", Kind = ErpFieldKind.Identifier,
                            Origin = ErpFieldOrigin.Raw, Value = lref
                        };
                    // The skipped-fields entry exists only when something was skipped, for example
                    // ["A","B"] is stored as "A,B".
                    if (skipped.Count > 0)
                        finalArp.Extensions["LOBJECTS:SKIPPED"] = new ErpFieldValue
                        {
                            Name = "SKIPPED", Kind = ErpFieldKind.Text, Origin = ErpFieldOrigin.Raw,
                            Value = string.Join(",", skipped)
                        };
                    return finalArp;
                }
                finally
                {
                    // The release runs on success and on failure, only for real COM objects, and
                    // any error it raises is ignored.
                    if (data is not null && System.Runtime.InteropServices.Marshal.IsComObject(data))
                    {
                        try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(data); } catch { }
                    }
                }
            },
            cancellationToken).ConfigureAwait(false);

        // Logicalref worker'da cozulemediyse SQL helper ile cekilir.
        bool sqlRefResolved = upserted.Extensions.Contains("LOBJECTS:LOGICALREF");
        // The reference entry is missing only after an insert whose reference the COM object did
        // not return, so the new record is looked up over SQL by its code.
        if (!sqlRefResolved)
        {
            var sqlRefNew = await LookupArpLogicalRefAsync(arp.Code, cancellationToken).ConfigureAwait(false);
            // If SQL also finds nothing, the result is returned without a reference entry.
            if (sqlRefNew is not null)
            {
                long sqlRef = sqlRefNew.Value;
                upserted.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue
                {
                    Name = "LOGICALREF", Kind = ErpFieldKind.Identifier,
                    Origin = ErpFieldOrigin.Raw, Value = sqlRef
                };
            }
        }

        // The result kind comes from isUpdate, which was decided before the worker ran.
        return ErpResult<ErpArp>.Ok(upserted, isUpdate ? ErpResultKind.Updated : ErpResultKind.Created);
    }
}
