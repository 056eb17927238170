/*
 * Immutable record for one log entry: timestamp, level, category, optional event id and name,
 * message, optional exception text, string properties and scope strings.
 */
namespace ERP.Shared.Contracts;

public sealed record AgentLogEvent
{
    public required DateTimeOffset TimestampUtc { get; init; }
    public required string Level { get; init; }
    public required string Category { get; init; }
    public int EventId { get; init; }
    public string? EventName { get; init; }
    public required string Message { get; init; }
    public string? Exception { get; init; }
    /// <summary>
    /// Defaults to an empty, case-sensitive ordinal dictionary, so the property is not null unless
    /// an initializer sets it so.
    /// </summary>
    public IReadOnlyDictionary<string, string> Properties { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
    public IReadOnlyList<string> Scopes { get; init; } = Array.Empty<string>();
}
