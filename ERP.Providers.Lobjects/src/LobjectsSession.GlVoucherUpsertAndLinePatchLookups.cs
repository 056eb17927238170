using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using ERP.Core;
using ERP.Core.Contracts;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;
using ERP.Shared.Contracts.Ipc;
using Microsoft.Extensions.Logging;

namespace ERP.Providers.Lobjects;

internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    /// <summary>gl_voucher WRITE through UnityObjects: a new data object gets the header and
    /// every line, then is inserted and posted. A "~" number is read back from the posted
    /// document; the stored voucher carries the provenance, the computed totals and, when
    /// Logo reports one, the LOGICALREF.</summary>
    public Task<ErpGlVoucher> UpsertGlVoucherAsync(ErpGlVoucher voucher, ErpProvenance prov)
    {
        // The COM work runs on the session's STA worker, one operation at a time like the
        // session's other COM work; the caller gets back a task and never blocks on the Logo calls.
        return _sta.Submit($"lobjects.gl_voucher.upsert[{voucher.Number}]", () =>
        {
            dynamic dobj = _unity.NewDataObject(GlVoucherDataType);
            try
            {
                ComCrudHelper.NewSafely(dobj);
                LobjectsGlVoucherMapper.ApplyHeaderToLogo(dobj, voucher);
                for (var i = 0; i < voucher.Lines.Count; i++)
                {
                    LobjectsGlVoucherMapper.AppendLineToLogo(dobj, voucher.Lines[i]);
                }

                ComCrudHelper.InsertOrUpdateThenPost(_unity, dobj, false,
                    $"gl_voucher number='{voucher.Number}'");

                // A "~" number is issued by Logo on post; read the issued number back.
                long? logicalRef = ComCrudHelper.TryReadLogicalRef(dobj);
                // Only a "~" number is replaced; if the posted document yields no fiche number,
                // "~" is kept as the stored number.
                string effective = voucher.Number == "~"
                    ? ComCrudHelper.TryReadFicheNo(dobj) ?? voucher.Number
                    : voucher.Number;
                // The caller's voucher is left untouched; the copy takes the effective number and
                // the given provenance.
                var written = voucher with
                {
                    Number = effective,
                    Provenance = prov,
                };
                // Totals are computed on the copy after the number is settled, so the returned
                // voucher reflects what was written.
                var stored = ErpGlVoucherValidator.WithComputedTotals(written);
                // The extension is added only when Logo reports a reference; otherwise the key is
                // absent, not null.
                if (logicalRef.HasValue)
                    stored.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue
                    {
                        Name = "LOGICALREF", Kind = ErpFieldKind.Query, Origin = ErpFieldOrigin.Lobjects,
                        Value = logicalRef.Value,
                    };
                return stored;
            }
            finally
            {
                // Runs on success and on any throw, so the data object is released even when
                // insert or post fails.
                ComCrudHelper.ReleaseSilently(dobj);
            }
        });
    }

    /// <summary>Lookups for an invoice line patch: the problem recorded for a key and code
    /// (code compared upper-case), and the verification of a changed field against the line
    /// state read back after the write.</summary>
    private static (Func<string, string, string> Problem, Func<InvoiceLineFieldChange, InvoiceLineFieldChange> Verify) InvoiceLinePatchLookups(
        Dictionary<(string, string), string> codeProblems,
        Dictionary<long, LobjectsInvoiceLinePatch.LineState> afterLines)
    {
        // The problem lookup upper-cases only the code, so keys must be stored with an upper-case
        // code. A change is verified only when its status is "changed" and its line was read back;
        // otherwise it passes through unchanged.
        return (
            (k, c) => codeProblems.TryGetValue((k, c.ToUpperInvariant()), out var problem) ? problem : null,
            c => c.Status == "changed" && afterLines.TryGetValue(c.LineRef, out var after)
                ? c with { Verified = LobjectsInvoiceLinePatch.Get(after, c.Field) }
                : c);
    }
}
