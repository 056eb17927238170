namespace ERP.Shared.Contracts.Ipc;

/// <summary>Worker lifecycle state.</summary>
public enum WorkerState
{
    /// <summary>
    /// The enum has no explicit values, so adding or reordering members changes any numbers that
    /// were already stored or serialized.
    /// </summary>
    Starting,
    Idle,
    Busy,
    Draining,
    Stopped,
    Crashed
}

/// <summary>Event names emitted by the Worker (server → Bridge).</summary>
public static class WorkerEvents
{
    /// <summary>
    /// Event names use the event. prefix so they are not mixed up with method names.
    /// </summary>
    public const string HealthUpdate = "event.health";
    public const string DrainRequested = "event.drain_requested";
    public const string LoginFailed = "event.login_failed";
    public const string LobjectsError = "event.lobjects_error";
}
