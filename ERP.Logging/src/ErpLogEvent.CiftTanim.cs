/*
 * An immutable record of one log entry as it passes through ErpLogChannel to each sink. The
 * constructor sets every field once, and the properties are get-only. Because it is a readonly
 * struct, it is copied by value at each channel write and each sink call.
 */
using Microsoft.Extensions.Logging;

namespace ERP.Logging;

/// <summary>A normalized log event that flows through the channel and into every sink.</summary>
public readonly struct ErpLogEvent
{
    public ErpLogEvent(
        DateTimeOffset timestamp,
        LogLevel level,
        string category,
        EventId eventId,
        string message,
        Exception? exception,
        IReadOnlyDictionary<string, object?> properties,
        IReadOnlyList<IReadOnlyDictionary<string, object?>> scopes)
    {
        Timestamp = timestamp;
        Level = level;
        Category = category;
        EventId = eventId;
        Message = message;
        Exception = exception;
        Properties = properties;
        Scopes = scopes;
    }

    public DateTimeOffset Timestamp { get; }
    public LogLevel Level { get; }
    public string Category { get; }
    public EventId EventId { get; }
    public string Message { get; }
    public Exception? Exception { get; }
    public IReadOnlyDictionary<string, object?> Properties { get; }
    /// <summary>
    /// Each scope is its own key/value map, and RollingFileSink writes this list as "scopes" only
    /// when it is non-empty.
    /// </summary>
    public IReadOnlyList<IReadOnlyDictionary<string, object?>> Scopes { get; }
}
