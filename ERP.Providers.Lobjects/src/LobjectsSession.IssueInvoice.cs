/*
 * Issues a sales invoice on the session's STA worker, creating a new record or rereading an
 * existing one to overwrite it. The update path applies when the invoice has a logical reference
 * or an issue reference is given. Header fields are applied, lines replaced, and the record is
 * saved and posted; a copy of the invoice returns with the resolved number, provenance and logical
 * reference.
 */
using ERP.Core.Contracts;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;

namespace ERP.Providers.Lobjects;

internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
	public async Task<ErpSalesInvoice> IssueInvoiceAsync(ErpSalesInvoice invoice, string? issueRef, ErpProvenance prov, CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();
		var isUpdate = invoice.LogicalRef is not null || !string.IsNullOrWhiteSpace(issueRef);
		// Prefers the invoice's own reference, otherwise resolves one from the issue reference.
		var existingRef = invoice.LogicalRef ?? AccountingRuleRegistry.ExternalIdLogicalRef(issueRef, nameof(ErpSalesInvoice));
		// The COM calls run on the session's STA worker, one operation at a time like the
		// session's other COM work; the token only stops work that has not started.
		return await _sta.Submit($"lobjects.sales_invoice.issue[{invoice.Number}]", () =>
		{
			var a = _unity.NewDataObject(19);
			try
			{
				if (isUpdate)
				{
					ComCrudHelper.ReadForUpdate(_unity, a, existingRef!.Value, $"sales_invoice number='{invoice.Number}'");
				}
				else
				{
					ComCrudHelper.NewSafely(a);
				}
				LobjectsSalesInvoiceMapper.ApplyHeaderToLogo(a, invoice);
				// Stored lines are cleared only when replacements are supplied, so an update
				// without lines keeps them.
				if (isUpdate && invoice.Lines.Count > 0)
				{
					LobjectsDataAccess.ClearLines(a);
				}
				for (var i = 0; i < invoice.Lines.Count; i++)
				{
					LobjectsSalesInvoiceMapper.AppendLineToLogo(a, invoice.Lines[i]);
				}
				ComCrudHelper.InsertOrUpdateThenPost(_unity, a, isUpdate, $"sales_invoice number='{invoice.Number}'");
				long? logicalRef = existingRef ?? ComCrudHelper.TryReadLogicalRef(a);
				// A "~" number is replaced by the fiche number read back after posting, staying
				// "~" if none is read.
				var number = invoice.Number == "~" ? ComCrudHelper.TryReadFicheNo(a) ?? invoice.Number : invoice.Number;
				var issued = invoice with { Number = number, Provenance = prov };
				if (logicalRef is long fiche)
					issued.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue { Name = "LOGICALREF", Kind = ErpFieldKind.LogicalRef, Origin = ErpFieldOrigin.Logo, Value = fiche };
				return issued;
			}
			finally
			{
				// Runs on every exit path, so the data object is released even when posting
				// throws.
				ComCrudHelper.ReleaseSilently(a);
			}
		}, ct);
	}
}
