/*
 * Adds a private record to the session class that groups seven nullable strings used for sales
 * orders.
 */
using ERP.Core.Contracts;

namespace ERP.Providers.Lobjects;

/// <summary>
/// Lobjects adapter session.
/// </summary>
internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    /// <summary>
    /// As a positional record it compares by value, and any of its members may be null.
    /// </summary>
    private sealed record SalesOrderSchema(
        string? ShipDate, string? Closed,
        string? LineNo, string? LineDescr, string? LineUomName, string? LineUomRef,
        string? LineClosed);
}
