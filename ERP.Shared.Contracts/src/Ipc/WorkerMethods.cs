/*
 * Lists the dotted method names the Worker's IPC interface answers. worker.* names act on the
 * process itself (ping, metrics, drain, shutdown), and lobjects.* names are grouped as
 * entity.operation. Many lobjects names reappear in BridgeMethods with a bridge. prefix. The
 * worker list also carries login and logout, diagnostics, and dispatch, bank voucher, debt, card
 * and invoice-line operations that have no Bridge name.
 */
namespace ERP.Shared.Contracts.Ipc;

/// <summary>Method names exposed by the Worker IPC interface.</summary>
public static class WorkerMethods
{
    public const string Ping = "worker.ping";
    public const string GetMetrics = "worker.metrics";
    /// <summary>
    /// Login and logout appear only here, not in BridgeMethods or AgentHubMethodNames.
    /// </summary>
    public const string LobjectsLogin = "lobjects.login";
    public const string LobjectsLogout = "lobjects.logout";
    public const string LobjectsListFirms = "lobjects.list_firms";
    public const string LobjectsListPeriods = "lobjects.list_periods";
    public const string LobjectsGenericDataGet = "lobjects.data.get";
    public const string LobjectsDiagInspect = "lobjects.diag.inspect";
    public const string LobjectsItemGet = "lobjects.item.get";
    public const string LobjectsItemGetByRef = "lobjects.item.get_by_ref";
    public const string LobjectsItemQuery = "lobjects.item.query";
    public const string LobjectsItemUpsert = "lobjects.item.upsert";
    public const string LobjectsItemDelete = "lobjects.item.delete";
    public const string LobjectsArpGet = "lobjects.arp.get";
    public const string LobjectsArpQuery = "lobjects.arp.query";
    public const string LobjectsArpUpsert = "lobjects.arp.upsert";
    public const string LobjectsArpDelete = "lobjects.arp.delete";
    public const string LobjectsSalesInvoiceGet = "lobjects.sales_invoice.get";
    public const string LobjectsSalesInvoiceQuery = "lobjects.sales_invoice.query";
    public const string LobjectsSalesInvoiceUpsert = "lobjects.sales_invoice.upsert";
    public const string LobjectsSalesInvoiceDelete = "lobjects.sales_invoice.delete";
    public const string LobjectsArapVoucherGet = "lobjects.arap_voucher.get";
    public const string LobjectsArapVoucherQuery = "lobjects.arap_voucher.query";
    public const string LobjectsArapVoucherCreate = "lobjects.arap_voucher.create";
    public const string LobjectsArapVoucherUpdate = "lobjects.arap_voucher.update";
    public const string LobjectsArapVoucherDelete = "lobjects.arap_voucher.delete";
    public const string LobjectsSalesOrderGet = "lobjects.sales_order.get";
    public const string LobjectsSalesOrderQuery = "lobjects.sales_order.query";
    public const string LobjectsSalesOrderUpsert = "lobjects.sales_order.upsert";
    public const string LobjectsSalesOrderDelete = "lobjects.sales_order.delete";
    public const string LobjectsGlAccountGet = "lobjects.gl_account.get";
    public const string LobjectsGlAccountQuery = "lobjects.gl_account.query";
    public const string LobjectsGlAccountUpsert = "lobjects.gl_account.upsert";
    public const string LobjectsGlAccountDelete = "lobjects.gl_account.delete";
    public const string LobjectsGlVoucherGet = "lobjects.gl_voucher.get";
    public const string LobjectsGlVoucherQuery = "lobjects.gl_voucher.query";
    public const string LobjectsGlVoucherUpsert = "lobjects.gl_voucher.upsert";
    public const string LobjectsGlVoucherDelete = "lobjects.gl_voucher.delete";
    /// <summary>
    /// gl_voucher.cancel and bank_voucher.cancel are separate from the delete names for the same
    /// entities. Neither has a counterpart in BridgeMethods.
    /// </summary>
    public const string LobjectsGlVoucherCancel = "lobjects.gl_voucher.cancel";
    public const string LobjectsCardDiff = "lobjects.card.diff";
    public const string LobjectsCardUpdate = "lobjects.card.update";
    /// <summary>
    /// Dispatch invoice and bank voucher offer preview alongside create, and dispatch invoice adds
    /// undo. Card and invoice_line pair diff with update.
    /// </summary>
    public const string LobjectsDispatchInvoicePreview = "lobjects.dispatch_invoice.preview";
    public const string LobjectsDispatchInvoiceCreate = "lobjects.dispatch_invoice.create";
    public const string LobjectsDispatchInvoiceUndo = "lobjects.dispatch_invoice.undo";
    /// <summary>
    /// DebtCloseOutcomes holds the outcome codes for debt-close operations, such as closed and
    /// rolledback.
    /// </summary>
    public const string LobjectsDebtCloseFifo = "lobjects.debt.close_fifo";
    public const string LobjectsDebtRollback = "lobjects.debt.rollback";
    public const string LobjectsDispatchCreate = "lobjects.dispatch.create";
    public const string LobjectsDispatchDelete = "lobjects.dispatch.delete";
    public const string LobjectsBankVoucherPreview = "lobjects.bank_voucher.preview";
    public const string LobjectsBankVoucherCreate = "lobjects.bank_voucher.create";
    public const string LobjectsBankVoucherGet = "lobjects.bank_voucher.get";
    public const string LobjectsBankVoucherDelete = "lobjects.bank_voucher.delete";
    public const string LobjectsBankVoucherCancel = "lobjects.bank_voucher.cancel";
    public const string LobjectsInvoiceLineDiff = "lobjects.invoice_line.diff";
    public const string LobjectsInvoiceLineUpdate = "lobjects.invoice_line.update";
    /// <summary>
    /// worker.drain shares its wording with WorkerState.Draining, WorkerEvents.DrainRequested and
    /// IpcErrorCodes.WorkerDraining; these constants are tied to each other only by name.
    /// </summary>
    public const string Drain = "worker.drain";
    public const string Shutdown = "worker.shutdown";
}
