/*
 * Builds one ErpLogEvent per enabled Log call for a single category and hands it to the shared
 * ErpLogChannel. IsEnabled resolves the minimum level from the options' prefix table on each call.
 * Only enabled calls format the message, copy template values, run enrichers and capture the
 * async-local scope stack.
 */
namespace ERP.Logging;

using System.Collections.Generic;
using ERP.Logging.Pipeline;
using Microsoft.Extensions.Logging;

/// <summary>
/// Tek bir kategori icin ILogger — IsEnabled min-level eslemesi
/// yapar, Log() scope + enrichment property'leriyle zenginlestirip <see cref="ErpLogChannel"/>'a
/// yazar (non-blocking — disk I/O yok).
/// </summary>
internal sealed class ErpLogger : ILogger
{
    private readonly string _category;
    private readonly ErpLogChannel _channel;
    private readonly IReadOnlyList<IErpLogEnricher> _enrichers;
    private readonly ErpLoggerOptions _options;

    public ErpLogger(
        string category,
        ErpLogChannel channel,
        IEnumerable<IErpLogEnricher> enrichers,
        ErpLoggerOptions options)
    {
        _category = category;
        _channel = channel;
        _enrichers = enrichers.ToArray();
        _options = options;
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => ErpLoggerScope.Push(state);

    public bool IsEnabled(LogLevel logLevel)
    {
        // None sits above every real level, so without this check a table entry of None would
        // still let None itself pass.
        if (logLevel == LogLevel.None)
        {
            return false;
        }

        // Recomputed on every call rather than cached, so edits to CategoryLevels reach loggers
        // that already exist.
        return logLevel >= ResolveMinimumLevel();
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        ArgumentNullException.ThrowIfNull(formatter);
        if (!IsEnabled(logLevel))
        {
            return;
        }

        string message = formatter(state, exception);
        var properties = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Structured-logging state arrives as name/value pairs; a repeated name keeps its last
        // value.
        if (state is IReadOnlyList<KeyValuePair<string, object?>> kvPairs)
        {
            foreach ((string key, object? value) in kvPairs)
            {
                // OriginalFormat ("{OriginalFormat}") teknik meta-veridir, gercek zengin veri degil;
                // Properties'e alinmaz.
                if (key == "{OriginalFormat}")
                {
                    continue;
                }

                properties[key] = value;
            }
        }

        // Enrichers run after template values, so a matching key overwrites them; a throwing
        // enricher is skipped without dropping the event.
        foreach (IErpLogEnricher enricher in _enrichers)
        {
            try
            {
                enricher.Enrich(properties);
            }
            catch (Exception)
            {
                // Enrichment hatasi asla log kaybina yol acmaz — devam.
            }
        }

        IReadOnlyList<string> scopes = _options.IncludeScopes ? ErpLoggerScope.CurrentSnapshot() : Array.Empty<string>();

        var record = new ErpLogEvent
        {
            Timestamp = DateTimeOffset.UtcNow,
            Level = logLevel,
            Category = _category,
            EventId = eventId,
            Message = message,
            Exception = exception,
            Properties = properties,
            Scopes = scopes
        };
        _channel.TryWrite(record);
    }

    /// <summary>
    /// The longest matching prefix wins, compared ordinally and case-sensitively. The empty key
    /// sets the fallback only while nothing has matched, and with neither it stays Information.
    /// With the defaults, "Microsoft.Hosting" matches "Microsoft" (length 9) and gets Warning,
    /// while "ERP.Sales" falls to "" and gets Information.
    /// </summary>
    private LogLevel ResolveMinimumLevel()
    {
        LogLevel best = LogLevel.Information;
        int bestLength = -1;
        foreach ((string key, LogLevel level) in _options.CategoryLevels)
        {
            if (key.Length == 0 && bestLength < 0)
            {
                best = level;
                continue;
            }

            if (_category.StartsWith(key, StringComparison.Ordinal) && key.Length > bestLength)
            {
                best = level;
                bestLength = key.Length;
            }
        }

        return best;
    }
}
