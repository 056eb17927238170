namespace ERP.Shared.Contracts;

/// <summary>
/// Capability identifiers an Agent advertises to the Hub.
/// </summary>
public static class AgentCapabilities
{
    /// <summary>
    /// Agents send these strings as they are to advertise what they support, so they are fixed once
    /// agents ship.
    /// </summary>
    public const string CatalogSqlV1 = "catalog-sql-v1";

    public const string SqlModeCatalog = "sql-mode-catalog";
}
