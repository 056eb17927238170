/*
 * Creates one invoice that covers several dispatch records in a single save. Header fields are set
 * on a new data object, and one line per dispatch is appended to its DISPATCHES sub-collection.
 * The object is then recalculated, saved and posted. All of this work runs inside the delegate
 * handed to _sta.Submit, and the object is released in the finally block whether the save succeeds
 * or throws. The result is the logical reference read back from the saved object, which can be
 * null.
 */
using ERP.Core.Contracts;
using ERP.Core.Exceptions;
using ERP.Providers.Lobjects.Mapping;
using ERP.Shared.Contracts.Ipc;

namespace ERP.Providers.Lobjects;

/// <summary>
/// Unity Objects oturumu: baslik + satirlar (SubSet AppendLine/SetLineField) + POST tek seferde.
/// </summary>
internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    private async Task<long?> CreateMultiAsync(string kind, int trCode, IReadOnlyList<DispatchInfo> dispatches,
        string number, DateOnly date, DispatchInvoiceCreateRequest r, string[] notes, string? headerProject,
        CancellationToken ct)
    {
        var dataType = LobjectsDispatchInvoice.InvoiceDataObjectType(kind);
        // The customer code comes from the first dispatch only and is written to the header and to
        // every line, so dispatches must be non-empty.
        var arpCode = dispatches[0].ArpCode
            ?? throw new ErpProviderException("Irsaliyenin cari kodu okunamadi.");
        // The operation label carries the dispatch count, for example
        // "lobjects.dispatch_invoice.multi[3]" for three dispatches.
        return await _sta.Submit<long?>($"lobjects.dispatch_invoice.multi[{dispatches.Count}]", () =>
        {
            var obj = _unity.NewDataObject(dataType);
            try
            {
                ComCrudHelper.NewSafely(obj);
                LobjectsDataAccess.SetShorthand(obj, "TYPE", trCode);
                LobjectsDataAccess.SetShorthand(obj, "NUMBER", number);
                // DateOnly is widened to a DateTime at midnight.
                LobjectsDataAccess.SetShorthand(obj, "DATE", date.ToDateTime(TimeOnly.MinValue));
                LobjectsDataAccess.SetShorthand(obj, "ARP_CODE", arpCode);
                if (!string.IsNullOrWhiteSpace(r.DocumentNumber))
                    LobjectsDataAccess.SetShorthand(obj, "DOC_NUMBER", r.DocumentNumber);
                if (!string.IsNullOrWhiteSpace(r.SpecialCode))
                    LobjectsDataAccess.SetShorthand(obj, "AUXIL_CODE", r.SpecialCode);
                if (!string.IsNullOrWhiteSpace(r.AuthCode))
                    LobjectsDataAccess.SetShorthand(obj, "AUTH_CODE", r.AuthCode);
                // Requires at least four entries in notes: index n maps to NOTES(n+1), and empty
                // strings leave that field unset.
                for (var n = 0; n < 4; n++)
                    if (notes[n].Length > 0) LobjectsDataAccess.SetShorthand(obj, $"NOTES{n + 1}", notes[n]);
                // Proje satirlardan once basliga yazilir.
                if (headerProject is not null)
                {
                    var w = new LobjectsFieldWriter(obj.DataFields, new List<string>(), new List<string>());
                    w.Write("baslik.PROJECT", headerProject, true, null,
                        LobjectsDispatchInvoice.HeaderProjectXml, true);
                }
                var lines = LobjectsDataAccess.TryGetSubLines(obj, "DISPATCHES")
                    ?? throw new ErpProviderException(
                        $"Fatura veri nesnesinde DISPATCHES koleksiyonu yok " +
                        $"(teshis: lobjects.diag.inspect {dataType}).");
                foreach (var d in dispatches)
                {
                    lines.AppendLine();
                    // AppendLine adds at the end, so Count - 1 is the new line; after the third
                    // append Count is 3 and index 2 is used.
                    var line = lines[(int)lines.Count - 1];
                    // The checked cast throws OverflowException when the reference exceeds the int
                    // range.
                    LobjectsDataAccess.SetLineField(line, "INTERNAL_REFERENCE", checked((int)d.LogicalRef)); // kaynak irsaliye
                    LobjectsDataAccess.SetLineField(line, "TYPE", d.TrCode);
                    // A null number or date leaves that line field unset.
                    if (d.Number is not null) LobjectsDataAccess.SetLineField(line, "NUMBER", d.Number);
                    if (d.Date is { } dd) LobjectsDataAccess.SetLineField(line, "DATE", dd.ToDateTime(TimeOnly.MinValue));
                    // Cari satirda da yazilir.
                    LobjectsDataAccess.SetLineField(line, "ARP_CODE", arpCode);
                }
                // Any recalculation exception is discarded, so the save still runs.
                try { obj.ReCalculate(); } catch { }
                ComCrudHelper.InsertOrUpdateThenPost(_unity, obj, false,
                    $"dispatch_invoice multi ({dispatches.Count} irsaliye)");
                return ComCrudHelper.TryReadLogicalRef(obj);
            }
            finally { ComCrudHelper.ReleaseSilently(obj); }
        }, ct).ConfigureAwait(false);
    }
}
