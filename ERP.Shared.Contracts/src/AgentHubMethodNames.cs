/*
 * Holds the method names that Agent and Hub send to each other as SignalR invocation targets. Each
 * value is the literal text on the wire, so changing one breaks any peer still using the old
 * string. Requests start with Execute, with one Cancel name for SQL reads. Replies and
 * notifications mostly end in ResultAsync and mirror one Execute name each. The domain names
 * follow the same entity and operation shape as BridgeMethods: ExecuteItemGetAsync pairs with
 * ItemGetResultAsync and corresponds to bridge.lobjects.item.get.
 */
using ERP.Core.Models.Entities;
using ERP.Shared.Contracts.Ipc;

namespace ERP.Shared.Contracts;

/// <summary>Method names used on the Agent ↔ Hub wire.</summary>
public static class AgentHubMethodNames
{
    /// <summary>
    /// Ping pairs with Pong further down; neither has an Execute prefix or a ResultAsync
    /// counterpart.
    /// </summary>
    public const string Ping = "Ping";
    /// <summary>
    /// SQL reads have no ResultAsync name of their own. SqlRowBatch and SqlExecutionDone further
    /// down are the only SQL reply names, and CancelSqlReadAsync is the only cancel name in this
    /// list.
    /// </summary>
    public const string ExecuteSqlReadAsync = "ExecuteSqlReadAsync";
    public const string CancelSqlReadAsync = "CancelSqlReadAsync";
    /// <summary>
    /// Catalog SQL reads also lack a Result name. AgentCapabilities separately defines
    /// catalog-sql-v1 and sql-mode-catalog as capability strings an Agent advertises.
    /// </summary>
    public const string ExecuteCatalogSqlReadAsync = "ExecuteCatalogSqlReadAsync";
    public const string ExecuteGenericDataGetAsync = "ExecuteGenericDataGetAsync";
    public const string GenericDataGetResultAsync = "GenericDataGetResultAsync";
    public const string ExecuteItemGetAsync = "ExecuteItemGetAsync";
    public const string ExecuteItemGetByRefAsync = "ExecuteItemGetByRefAsync";
    public const string ExecuteItemQueryAsync = "ExecuteItemQueryAsync";
    public const string ExecuteItemUpsertAsync = "ExecuteItemUpsertAsync";
    public const string ExecuteItemDeleteAsync = "ExecuteItemDeleteAsync";
    public const string ExecuteArpGetAsync = "ExecuteArpGetAsync";
    public const string ExecuteArpQueryAsync = "ExecuteArpQueryAsync";
    public const string ExecuteArpUpsertAsync = "ExecuteArpUpsertAsync";
    public const string ExecuteArpDeleteAsync = "ExecuteArpDeleteAsync";
    public const string ExecuteSalesInvoiceGetAsync = "ExecuteSalesInvoiceGetAsync";
    public const string ExecuteSalesInvoiceQueryAsync = "ExecuteSalesInvoiceQueryAsync";
    public const string ExecuteArapVoucherGetAsync = "ExecuteArapVoucherGetAsync";
    public const string ExecuteArapVoucherQueryAsync = "ExecuteArapVoucherQueryAsync";
    public const string ExecuteSalesOrderGetAsync = "ExecuteSalesOrderGetAsync";
    public const string ExecuteSalesOrderQueryAsync = "ExecuteSalesOrderQueryAsync";
    public const string ExecuteSalesInvoiceUpsertAsync = "ExecuteSalesInvoiceUpsertAsync";
    public const string ExecuteSalesInvoiceDeleteAsync = "ExecuteSalesInvoiceDeleteAsync";
    /// <summary>
    /// Arap vouchers split writes into separate Create and Update names, where the other entities
    /// use a single Upsert; their Result names keep the same split.
    /// </summary>
    public const string ExecuteArapVoucherCreateAsync = "ExecuteArapVoucherCreateAsync";
    public const string ExecuteArapVoucherUpdateAsync = "ExecuteArapVoucherUpdateAsync";
    public const string ExecuteArapVoucherDeleteAsync = "ExecuteArapVoucherDeleteAsync";
    public const string ExecuteSalesOrderUpsertAsync = "ExecuteSalesOrderUpsertAsync";
    public const string ExecuteSalesOrderDeleteAsync = "ExecuteSalesOrderDeleteAsync";
    public const string ExecuteGlAccountGetAsync = "ExecuteGlAccountGetAsync";
    public const string ExecuteGlAccountQueryAsync = "ExecuteGlAccountQueryAsync";
    public const string ExecuteGlAccountUpsertAsync = "ExecuteGlAccountUpsertAsync";
    public const string ExecuteGlAccountDeleteAsync = "ExecuteGlAccountDeleteAsync";
    public const string ExecuteGlVoucherGetAsync = "ExecuteGlVoucherGetAsync";
    public const string ExecuteGlVoucherQueryAsync = "ExecuteGlVoucherQueryAsync";
    public const string ExecuteGlVoucherUpsertAsync = "ExecuteGlVoucherUpsertAsync";
    public const string ExecuteGlVoucherDeleteAsync = "ExecuteGlVoucherDeleteAsync";
    public const string ExecuteLobjectsInvokeAsync = "ExecuteLobjectsInvokeAsync";
    /// <summary>
    /// Heartbeat, Pong, Hello, SqlRowBatch, SqlExecutionDone and ReportSchemaAsync have no Execute
    /// partner. ClientHubMethodNames holds AgentHeartbeat and AgentPongReceived as the client-side
    /// names for heartbeat and pong.
    /// </summary>
    public const string Heartbeat = "Heartbeat";
    public const string Pong = "Pong";
    public const string Hello = "Hello";
    public const string SqlRowBatch = "SqlRowBatch";
    public const string SqlExecutionDone = "SqlExecutionDone";
    public const string ReportSchemaAsync = "ReportSchemaAsync";
    /// <summary>
    /// From here on, each ResultAsync name matches one Execute name above: drop the Execute prefix
    /// and insert Result, so ExecuteArpQueryAsync becomes ArpQueryResultAsync. Adding or renaming
    /// an operation means keeping both lists in step.
    /// </summary>
    public const string ItemGetResultAsync = "ItemGetResultAsync";
    public const string ItemGetByRefResultAsync = "ItemGetByRefResultAsync";
    public const string ItemQueryResultAsync = "ItemQueryResultAsync";
    public const string ItemUpsertResultAsync = "ItemUpsertResultAsync";
    public const string ItemDeleteResultAsync = "ItemDeleteResultAsync";
    public const string ArpGetResultAsync = "ArpGetResultAsync";
    public const string ArpQueryResultAsync = "ArpQueryResultAsync";
    public const string ArpUpsertResultAsync = "ArpUpsertResultAsync";
    public const string ArpDeleteResultAsync = "ArpDeleteResultAsync";
    public const string SalesInvoiceGetResultAsync = "SalesInvoiceGetResultAsync";
    public const string SalesInvoiceQueryResultAsync = "SalesInvoiceQueryResultAsync";
    public const string ArapVoucherGetResultAsync = "ArapVoucherGetResultAsync";
    public const string ArapVoucherQueryResultAsync = "ArapVoucherQueryResultAsync";
    public const string SalesOrderGetResultAsync = "SalesOrderGetResultAsync";
    public const string SalesOrderQueryResultAsync = "SalesOrderQueryResultAsync";
    public const string SalesInvoiceUpsertResultAsync = "SalesInvoiceUpsertResultAsync";
    public const string SalesInvoiceDeleteResultAsync = "SalesInvoiceDeleteResultAsync";
    public const string ArapVoucherCreateResultAsync = "ArapVoucherCreateResultAsync";
    public const string ArapVoucherUpdateResultAsync = "ArapVoucherUpdateResultAsync";
    public const string ArapVoucherDeleteResultAsync = "ArapVoucherDeleteResultAsync";
    public const string SalesOrderUpsertResultAsync = "SalesOrderUpsertResultAsync";
    public const string SalesOrderDeleteResultAsync = "SalesOrderDeleteResultAsync";
    public const string GlAccountGetResultAsync = "GlAccountGetResultAsync";
    public const string GlAccountQueryResultAsync = "GlAccountQueryResultAsync";
    public const string GlAccountUpsertResultAsync = "GlAccountUpsertResultAsync";
    public const string GlAccountDeleteResultAsync = "GlAccountDeleteResultAsync";
    public const string GlVoucherGetResultAsync = "GlVoucherGetResultAsync";
    public const string GlVoucherQueryResultAsync = "GlVoucherQueryResultAsync";
    public const string GlVoucherUpsertResultAsync = "GlVoucherUpsertResultAsync";
    public const string GlVoucherDeleteResultAsync = "GlVoucherDeleteResultAsync";
    /// <summary>
    /// Answers ExecuteLobjectsInvokeAsync. Its Bridge counterpart, bridge.lobjects.invoke, has no
    /// matching name in WorkerMethods.
    /// </summary>
    public const string LobjectsInvokeResultAsync = "LobjectsInvokeResultAsync";
}
