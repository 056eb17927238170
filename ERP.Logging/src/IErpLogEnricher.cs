namespace ERP.Logging;

/// <summary>Adds key/value properties to every log event, e.g. machine name, shift, correlation id.</summary>
public interface IErpLogEnricher
{
    /// <summary>
    /// Writing the same key again overwrites it; order among enrichers decides which value wins.
    /// </summary>
    void Enrich(IDictionary<string, object?> properties);
}
