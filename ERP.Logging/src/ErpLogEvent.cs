namespace ERP.Logging;

using System.Collections.Generic;
using Microsoft.Extensions.Logging;

/// <summary>
/// ERP logger implementation'in yayina ettigi olay kaydi. enrichment dahil,
/// immutable POCO — immutable olmasi, drop-oldest kanalinda/fan-out senkronizasyonunda
/// paylasilan referanslarin orta yerde mutasyon guvenligi icin onemli.
/// </summary>
public sealed record ErpLogEvent
{
    /// <summary>
    /// Stamped in UTC when the logger builds the record, so it is the call time, not the time a
    /// sink sends it.
    /// </summary>
    public required DateTimeOffset Timestamp { get; init; }
    public required LogLevel Level { get; init; }
    public required string Category { get; init; }
    public required EventId EventId { get; init; }
    public required string Message { get; init; }
    public Exception? Exception { get; init; }

    /// <summary>Arbitrary structured properties — {Key0}/{PascalKey} yer tutucu ileti adlarindan, scope map'lerden ve enrichment'tan gelir.</summary>
    public IReadOnlyDictionary<string, object?> Properties { get; init; } =
        new Dictionary<string, object?>(StringComparer.Ordinal);

    /// <summary>
    /// Innermost scope comes first, as the scope stack is enumerated from the top; empty when
    /// scopes are switched off or none are open.
    /// </summary>
    public IReadOnlyList<string> Scopes { get; init; } = Array.Empty<string>();
}
