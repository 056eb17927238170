/*
 * Creates and caches one ErpLogger per category name, compared ordinally, all sharing one channel,
 * one enricher array and the options object read once at construction.
 */
namespace ERP.Logging;

using System.Collections.Concurrent;
using System.Collections.Generic;
using ERP.Logging.Pipeline;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

/// <summary>
/// ERP logger provider — kategori basina tek <see cref="ErpLogger"/> cache'ler; logger
/// ciktisini bounded kanala paylasir.
/// </summary>
internal sealed class ErpLoggerProvider : ILoggerProvider
{
    private readonly ConcurrentDictionary<string, ErpLogger> _loggers = new(StringComparer.Ordinal);
    private readonly ErpLogChannel _channel;
    private readonly IReadOnlyList<IErpLogEnricher> _enrichers;
    private readonly ErpLoggerOptions _options;

    public ErpLoggerProvider(
        ErpLogChannel channel,
        IEnumerable<IErpLogEnricher> enrichers,
        IOptions<ErpLoggerOptions> options)
    {
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(enrichers);
        ArgumentNullException.ThrowIfNull(options);
        _channel = channel;
        _enrichers = enrichers.ToArray();
        _options = options.Value;
    }

    /// <summary>
    /// Under a race the factory may run twice for a name, but GetOrAdd stores and returns only one
    /// logger.
    /// </summary>
    public ILogger CreateLogger(string categoryName)
        => _loggers.GetOrAdd(categoryName, name => new ErpLogger(name, _channel, _enrichers, _options));

    /// <summary>
    /// Only empties the cache and leaves the channel untouched.
    /// </summary>
    public void Dispose() => _loggers.Clear();
}
