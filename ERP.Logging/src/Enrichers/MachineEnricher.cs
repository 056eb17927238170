namespace ERP.Logging.Enrichers;

/// <summary>Adds the local machine name and process id so cloud queries can be scoped per terminal and process.</summary>
public sealed class MachineEnricher : IErpLogEnricher
{
    /// <summary>
    /// Read once at construction and reused for every event.
    /// </summary>
    private readonly string _machineName = Environment.MachineName;
    private readonly int _processId = Environment.ProcessId;

    public void Enrich(IDictionary<string, object> properties)
    {
        ArgumentNullException.ThrowIfNull(properties);
        properties["machineName"] = _machineName;
        properties["pid"] = _processId;
    }
}
