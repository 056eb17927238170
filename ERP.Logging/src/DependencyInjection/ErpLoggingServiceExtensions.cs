using ERP.Logging.Enrichers;
using ERP.Logging.Sinks;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ERP.Logging.DependencyInjection;

/// <summary>Entry-point extensions for wiring <c>ERP.Logging</c> into an <c>IServiceCollection</c>.</summary>
public static class ErpLoggingServiceExtensions
{
    /// <summary>
    /// Registers <c>ERP.Logging</c>: an <c>ILoggerProvider</c> bound to the shared <see cref="ErpLoggerOptions"/>,
    /// an always-non-blocking channel + dispatcher feeding the configured sinks, and the default enrichers.
    /// </summary>
    /// <remarks>
    /// Safe to call more than once (e.g. once in a host that runs several services, and again inside a worker
    /// class library that also stands alone). The channel, dispatcher, enrichers, and providers are registered
    /// with the idempotent <c>TryAdd*</c> helpers, so a second call is a no-op: exactly one channel, one
    /// dispatcher, one provider.
    /// </remarks>
    public static IServiceCollection AddErpLogging(
        this IServiceCollection services,
        Action<ErpLoggerOptions>? configureOptions = null,
        Action<ErpLoggingBuilder>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddOptions<ErpLoggerOptions>();
        if (configureOptions is not null)
            services.Configure(configureOptions);

        // Capacity is read when the channel is first resolved. Later changes to the options do not
        // resize it.
        services.TryAddSingleton(sp =>
        {
            var opts = sp.GetRequiredService<IOptions<ErpLoggerOptions>>().Value;
            return new Pipeline.ErpLogChannel(opts.ChannelCapacity);
        });
        services.TryAddSingleton<Pipeline.ErpLogDispatcher>();

        services.TryAddEnumerable(ServiceDescriptor.Singleton<IErpLogEnricher, MachineEnricher>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IErpLogEnricher, CorrelationEnricher>());

        services.AddLogging();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider, ErpLoggerProvider>(sp =>
        {
            var channel = sp.GetRequiredService<Pipeline.ErpLogChannel>();
            var enrichers = sp.GetServices<IErpLogEnricher>();
            var opts = sp.GetRequiredService<IOptions<ErpLoggerOptions>>();
            return new ErpLoggerProvider(channel, enrichers, opts);
        }));

        // AddHostedService is itself a TryAddEnumerable, so repeated calls keep a single hosted
        // service.
        services.AddHostedService<Pipeline.ErpLogDispatcherHostedService>();

        var builder = new ErpLoggingBuilder(services);
        configure?.Invoke(builder);

        // A console sink is added only when no sink was registered, including by an earlier call.
        if (!services.Any(d => d.ServiceType == typeof(IErpLogSink)))
            builder.AddConsoleSink();

        return services;
    }
}
