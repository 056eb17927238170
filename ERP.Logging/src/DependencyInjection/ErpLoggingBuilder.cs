/*
 * Gathers sink and enricher registrations onto the service collection that AddErpLogging passes
 * in, and each method returns the same builder so calls chain. Sinks become IErpLogSink singletons
 * that the dispatcher receives as one list. Enrichers go through TryAddEnumerable, so any given
 * implementation type is registered once.
 */
using ERP.Logging.Sinks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ERP.Logging.DependencyInjection;

/// <summary>Fluent builder that grows an <c>IServiceCollection</c> with enrichers and sinks.</summary>
public sealed class ErpLoggingBuilder
{
    internal ErpLoggingBuilder(IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        Services = services;
    }

    public IServiceCollection Services { get; }

    public ErpLoggingBuilder AddSink<TSink>() where TSink : class, IErpLogSink
    {
        // This is a plain AddSingleton, not a TryAdd, so calling it twice with the same type
        // registers two sink instances, and each of them receives every event.
        Services.AddSingleton<IErpLogSink, TSink>();
        return this;
    }

    public ErpLoggingBuilder AddSink(IErpLogSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        Services.AddSingleton<IErpLogSink>(sink);
        return this;
    }

    public ErpLoggingBuilder AddEnricher<TEnricher>() where TEnricher : class, IErpLogEnricher
    {
        Services.TryAddEnumerable(ServiceDescriptor.Singleton<IErpLogEnricher, TEnricher>());
        return this;
    }

    /// <summary>Adds <see cref="ConsoleSink"/>.</summary>
    public ErpLoggingBuilder AddConsoleSink() => AddSink<ConsoleSink>();

    /// <summary>
    /// Adds <see cref="RollingFileSink"/> with options configured inline.
    /// </summary>
    public ErpLoggingBuilder AddRollingFileSink(Action<RollingFileSinkOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        // Configure delegates stack up, so calling this twice applies both delegates, in order, to
        // the one RollingFileSinkOptions instance that the sink reads.
        Services.Configure(configure);
        Services.AddSingleton<IErpLogSink, RollingFileSink>();
        return this;
    }

    /// <summary>
    /// Adds <see cref="CloudUploadSink"/>.
    /// </summary>
    public ErpLoggingBuilder AddCloudUploadSink() => AddSink<CloudUploadSink>();
}
