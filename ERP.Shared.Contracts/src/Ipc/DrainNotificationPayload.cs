namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// Notification payload attached to a <c>drain</c> request. Treat unknown
/// values as fail-safe (this is a <b>teardown</b> notification, not an
/// instruction).
/// </summary>
public sealed record DrainNotificationPayload
{
    /// <summary>Short operator-readable reason ("broker rebuild", "operator shutdown", etc.).</summary>
    public required string Reason { get; init; }
}
