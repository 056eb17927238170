/*
 * Updates fields on the lines of an existing invoice as one job submitted to _sta, labelled with
 * the invoice reference. It reads data object 18 for update and captures each TRANSACTIONS line's
 * INTERNAL_REFERENCE and TYPE. MatchLines pairs those with the caller's lines. Each change is then
 * written onto its matched line, along with an optional header PROJECT, before a single save and
 * post. The written and skipped lists collect each field's outcome.
 */
using ERP.Core.Exceptions;
using ERP.Providers.Lobjects.Mapping;
using ERP.Shared.Contracts.Ipc;

namespace ERP.Providers.Lobjects;

// Fatura satirlarina (TRANSACTIONS) alan yazimi. Satirlar bagimsiz bir nesne degil, fatura
// dokumaninin (DataObject 18) koleksiyon property'si; her satirin INTERNAL_REFERENCE ve TYPE
// degerleri okunup istemcinin satirlariyla eslestirilir.
internal sealed partial class LobjectsSession
{
    // Faturayi guncelleme icin okur, satirlari eslestirir, degisen alanlari (ve verilmisse baslik
    // PROJECT'ini) yazip kaydeder. Eslesme yoksa exception; donus = MatchLines'in ikinci degeri.
    // skipped = gecilen alanlar.
    private Task<string?> PostLinesAsync(
        LobjectsInvoiceLinePatch.InvoiceState inv, IReadOnlyList<LobjectsInvoiceLinePatch.LineState> lines,
        IReadOnlyList<InvoiceLineFieldChange> toWrite, string? headerProject,
        List<string> written, List<string> skipped, CancellationToken ct)
        => _sta.Submit($"lobjects.invoice_line.update[{inv.Ref}]", () =>
        {
            dynamic dataObject = _unity.NewDataObject(18);
            // The try/finally releases the data object on every path, including each throw below.
            try
            {
                ComCrudHelper.ReadForUpdate(_unity, dataObject, inv.Ref,
                    $"invoice_line.update ref={inv.Ref}");

                // A null collection aborts before anything is written.
                var transactions = LobjectsDataAccess.TryGetSubLines(dataObject, "TRANSACTIONS");
                if (transactions is null)
                    throw new ErpProviderException("Fatura TRANSACTIONS satirlari okunamadi (teshis: lobjects.diag.inspect 18 <ref>).");
                int tCount = (int)transactions.Count;
                // Captured in collection order, so the indices MatchLines returns address
                // transactions directly.
                var captured = new List<(long? IntRef, int? Type)>(tCount);
                for (int i = 0; i < tCount; i++)
                {
                    var tx = transactions[i];
                    captured.Add((LineLong(tx, "INTERNAL_REFERENCE"), (int?)LineLong(tx, "TYPE")));
                }

                var (found, priceStr, why) = LobjectsInvoiceLinePatch.MatchLines(captured, lines);
                if (found is null)
                    throw new ErpProviderException("Satir eslesmedi — yazilmadi: " + why);

                foreach (var c in toWrite)
                {
                    // found maps the client's LineRef to a TRANSACTIONS index from the captured
                    // order.
                    dynamic line = transactions[found[c.LineRef]];
                    var f = LobjectsInvoiceLinePatch.Fields[c.Field];
                    new LobjectsFieldWriter(line, written, skipped)
                        .Write($"satir {c.LineRef}.{c.Field}", c.New ?? "", true, null, f.XmlNames, false);
                    // When the normalized value is null, the line's reference column is cleared as
                    // well.
                    if (LobjectsInvoiceLinePatch.Norm(c.New) is null)
                        ClearRefField(line, $"satir {c.LineRef}.{c.Field}", f.RefColumn, f.XmlNames, written, skipped);
                }
                if (headerProject is not null)
                    new LobjectsFieldWriter(dataObject.DataFields, written, skipped)
                        .Write("baslik.PROJECT", headerProject, true, null, HeaderProjectXml, true);

                // Saving runs only after every write has succeeded; any earlier exception leaves
                // the invoice unsaved.
                ComCrudHelper.InsertOrUpdateThenPost(_unity, dataObject, true, $"invoice_line.update ref={inv.Ref}");
                return priceStr;
            }
            finally { ComCrudHelper.ReleaseSilently(dataObject); }
        }, ct);
}
