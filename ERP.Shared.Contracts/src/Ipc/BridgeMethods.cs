/*
 * Lists the dotted method names the Bridge answers. Most are the matching WorkerMethods name with
 * a bridge. prefix, so lobjects.arp.get becomes bridge.lobjects.arp.get. Ping is the exception and
 * uses bridge.ping rather than worker.ping.
 */
namespace ERP.Shared.Contracts.Ipc;

/// <summary>Public API method names exposed by the Bridge.</summary>
public static class BridgeMethods
{
    public const string Ping = "bridge.ping";
    public const string ListFirms = "bridge.lobjects.list_firms";
    public const string ListPeriods = "bridge.lobjects.list_periods";
    /// <summary>
    /// Generic data get is the only read here that is not tied to a single entity; its worker name
    /// is lobjects.data.get.
    /// </summary>
    public const string GenericDataGet = "bridge.lobjects.data.get";
    public const string ItemGet = "bridge.lobjects.item.get";
    public const string ItemGetByRef = "bridge.lobjects.item.get_by_ref";
    public const string ItemQuery = "bridge.lobjects.item.query";
    public const string ItemUpsert = "bridge.lobjects.item.upsert";
    public const string ItemDelete = "bridge.lobjects.item.delete";
    public const string ArpGet = "bridge.lobjects.arp.get";
    public const string ArpQuery = "bridge.lobjects.arp.query";
    public const string ArpUpsert = "bridge.lobjects.arp.upsert";
    public const string ArpDelete = "bridge.lobjects.arp.delete";
    public const string SalesInvoiceGet = "bridge.lobjects.sales_invoice.get";
    public const string SalesInvoiceQuery = "bridge.lobjects.sales_invoice.query";
    public const string SalesInvoiceUpsert = "bridge.lobjects.sales_invoice.upsert";
    public const string SalesInvoiceDelete = "bridge.lobjects.sales_invoice.delete";
    public const string ArapVoucherGet = "bridge.lobjects.arap_voucher.get";
    public const string ArapVoucherQuery = "bridge.lobjects.arap_voucher.query";
    /// <summary>
    /// Arap vouchers take create and update as two names instead of one upsert, matching
    /// lobjects.arap_voucher.create and lobjects.arap_voucher.update on the worker.
    /// </summary>
    public const string ArapVoucherCreate = "bridge.lobjects.arap_voucher.create";
    public const string ArapVoucherUpdate = "bridge.lobjects.arap_voucher.update";
    public const string ArapVoucherDelete = "bridge.lobjects.arap_voucher.delete";
    public const string SalesOrderGet = "bridge.lobjects.sales_order.get";
    public const string SalesOrderQuery = "bridge.lobjects.sales_order.query";
    public const string SalesOrderUpsert = "bridge.lobjects.sales_order.upsert";
    public const string SalesOrderDelete = "bridge.lobjects.sales_order.delete";
    public const string GlAccountGet = "bridge.lobjects.gl_account.get";
    public const string GlAccountQuery = "bridge.lobjects.gl_account.query";
    public const string GlAccountUpsert = "bridge.lobjects.gl_account.upsert";
    public const string GlAccountDelete = "bridge.lobjects.gl_account.delete";
    public const string GlVoucherGet = "bridge.lobjects.gl_voucher.get";
    public const string GlVoucherQuery = "bridge.lobjects.gl_voucher.query";
    public const string GlVoucherUpsert = "bridge.lobjects.gl_voucher.upsert";
    public const string GlVoucherDelete = "bridge.lobjects.gl_voucher.delete";
    /// <summary>
    /// Invoke and pool status have no worker name with the same tail in WorkerMethods. This list
    /// also has no login, logout, drain or shutdown names, which exist only on the worker side.
    /// </summary>
    public const string LobjectsInvoke = "bridge.lobjects.invoke";
    public const string PoolStatus = "bridge.pool.status";
}
