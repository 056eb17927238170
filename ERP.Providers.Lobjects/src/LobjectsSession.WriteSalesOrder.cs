/*
 * Writes a sales order to the backend as an insert or an update. It first resolves every reference
 * on the calling thread: the existing order when updating, the client card, and a stock card for
 * each item line. A failed lookup throws ErpNotFoundException with MappingFailed before any COM
 * data object is created. The write itself runs through ComThread, which loads or creates the
 * record, applies the header and lines, then saves and posts it. The result is a copy of the order
 * carrying its final number, its provenance and the written logical reference.
 */
using System;
using System.Runtime.CompilerServices;
using ERP.Core.Contracts;
using ERP.Core.Exceptions;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;
using ERP.Shared.Contracts.Ipc;

namespace ERP.Providers.Lobjects;

internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    public async Task<ErpSalesOrder> WriteSalesOrderAsync(
        ErpSalesOrder order, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(order);
        cancellationToken.ThrowIfCancellationRequested();
        dynamic unity = _unity;
        var context = new LobjectsDataAccess.LogoContext(unity);
        // A blank number, or the mapper's sentinel, means a new order; any other number must match
        // an existing order.
        bool isUpdate = !string.IsNullOrWhiteSpace(order.Number)
                        && order.Number != LobjectsSalesOrderMapper.NewOrderSentinel;
        // When updating, an unknown number throws instead of falling back to an insert.
        long? existingRef = isUpdate
            ? LobjectsDataAccess.FindSalesOrderRef(context, order.Number)
              ?? throw new ErpNotFoundException(ErpBackend.Lobjects, nameof(WriteSalesOrderAsync),
                  $"Sales order '{order.Number}' was not found; it could not be updated.")
              {
                  Reason = ErpFailureReason.MappingFailed
              }
            : null;

        // A blank client code leaves clientRef null, so the header is applied without a client; a
        // non-blank code that doesn't resolve throws.
        long? clientRef = string.IsNullOrWhiteSpace(order.ClientCode)
            ? null
            : LobjectsDataAccess.FindClCardRef(context, order.ClientCode!)
              ?? throw new ErpNotFoundException(ErpBackend.Lobjects, nameof(WriteSalesOrderAsync),
                  $"Cari '{order.ClientCode}' was not found; sales order could not be written.")
              {
                  Reason = ErpFailureReason.MappingFailed
              };

        // This array parallels order.Lines by index, so the COM loop can pair each line with its
        // resolved stock reference without doing lookups itself.
        var stockRefs = new long?[order.Lines.Count];
        for (int lineIndex = 0; lineIndex < order.Lines.Count; lineIndex++)
        {
            var line = order.Lines[lineIndex];
            long? stockRef = line.Kind == ErpOrderLineKind.Item
                ? line.ItemCode is not null
                    ? LobjectsDataAccess.FindStockRef(context, line.ItemCode!)
                      ?? throw new ErpNotFoundException(
                          ErpBackend.Lobjects, nameof(WriteSalesOrderAsync),
                          $"Stok '{line.ItemCode}' was not found; line {lineIndex + 1} could not be written.")
                      {
                          Reason = ErpFailureReason.MappingFailed
                      }
                    : throw new ErpNotFoundException(
                          ErpBackend.Lobjects, nameof(WriteSalesOrderAsync),
                          $"Line {lineIndex + 1} has no item code; Logo lines must reference a stock card.")
                      {
                          Reason = ErpFailureReason.MappingFailed
                      }
                : null;
            stockRefs[lineIndex] = stockRef;
        }

        // Provenance is chosen by object kind and by whether a client is attached; the second
        // tuple value is discarded.
        var (prov, _) = NetsisProvenanceRegistry.Require(
            NetsisObjectKind.SalesOrder, clientRef is not null);

        return await ComThread.InvokeAsync(() =>
        {
            dynamic unit = ((dynamic)_unity).NewDataObject(3);
            try
            {
                if (isUpdate)
                    ComCrudHelper.ReadForUpdate(
                        _unity, unit, existingRef.Value, $"sales_order number='{order.Number}'");
                else
                    ComCrudHelper.NewSafely(unit);
                LobjectsSalesOrderMapper.ApplyHeaderToLogo(unit, order, clientRef);
                // Stored lines are cleared only when updating with at least one incoming line, so
                // an update with no lines keeps the existing ones.
                if (isUpdate && order.Lines.Count > 0)
                    LobjectsDataAccess.ClearLines(unit);
                for (int lineIndex = 0; lineIndex < order.Lines.Count; lineIndex++)
                    LobjectsSalesOrderMapper.AppendLineToLogo(unit, order.Lines[lineIndex], stockRefs[lineIndex]);
                ComCrudHelper.InsertOrUpdateThenPost(
                    _unity, unit, isUpdate, $"sales_order number='{order.Number}'");
                // Updates reuse the known reference; inserts read it back from the unit, and a
                // null result means no extension is added.
                long? writtenLogical = existingRef ?? ComCrudHelper.TryReadLogicalRef(unit);
                // Only the literal "~" triggers reading back the stored fiche number, and "~" is
                // kept if that read returns null.
                string number = order.Number is "~"
                    ? ComCrudHelper.TryReadFicheNo(unit) ?? order.Number
                    : order.Number;
                var finalOrder = order with
                {
                    Number = number,
                    Provenance = prov,
                };
                if (writtenLogical.HasValue)
                {
                    finalOrder.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue
                    {
                        Name = "LOGICALREF", Kind = ErpFieldKind.Integer,
                        Origin = ErpFieldOrigin.Logo, Value = writtenLogical.Value,
                    };
                }
                // The finally block releases the unit after the return value is built, and also
                // when any step throws.
                return finalOrder;
            }
            finally { ComCrudHelper.ReleaseSilently(unit); }
        }, cancellationToken);
    }
}
