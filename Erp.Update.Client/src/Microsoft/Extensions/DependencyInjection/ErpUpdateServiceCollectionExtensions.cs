/*
 * Registers the update services in a DI container. The first two overloads build ErpUpdateOptions
 * from a configuration section or a delegate and pass it to the third. The third validates the
 * options, registers them, adds two named HTTP clients, and registers the update client, the
 * device-identity source and the health check. Validation runs at registration, so bad settings
 * throw LicenseConfigurationException at startup, before anything is resolved. The Try
 * registrations leave any earlier registration of the same service in place.
 */
using Erp.Update.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Microsoft.Extensions.DependencyInjection;

public static class ErpUpdateServiceCollectionExtensions
{
    public static IServiceCollection AddErpUpdate(this IServiceCollection services, IConfiguration configuration, string sectionName = ErpUpdateOptions.Section)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);
        var secenekler = new ErpUpdateOptions();
        // Keys that are missing keep their defaults, so an absent section fails Dogrula because
        // ServerUrl, ApiKey and ProductCode are empty.
        configuration.GetSection(sectionName).Bind(secenekler);
        return services.AddErpUpdate(secenekler);
    }

    public static IServiceCollection AddErpUpdate(this IServiceCollection services, Action<ErpUpdateOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);
        var secenekler = new ErpUpdateOptions();
        configure(secenekler);
        return services.AddErpUpdate(secenekler);
    }

    public static IServiceCollection AddErpUpdate(this IServiceCollection services, ErpUpdateOptions options)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);
        options.Dogrula();
        // If an ErpUpdateOptions is already registered, that instance is the one resolved below,
        // while the HTTP client settings here still use this call's options through the lambdas.
        services.TryAddSingleton(options);

        services.AddHttpClient("ErpUpdate", http =>
            {
                // Dogrula has already limited TimeoutSec to 1–300, so FromSeconds gets a sane
                // value.
                http.Timeout = TimeSpan.FromSeconds(options.TimeoutSec);
                http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            })
            .ConfigurePrimaryHttpMessageHandler(() => VekilAyari.Handler(options.Vekil));

        services.AddHttpClient("ErpUpdateSaglik", http =>
            {
                // The health client is capped at 10 seconds: TimeoutSec 15 gives 10, and 5 gives
                // 5.
                http.Timeout = TimeSpan.FromSeconds(Math.Min(options.TimeoutSec, 10));
                http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            })
            .ConfigurePrimaryHttpMessageHandler(() => VekilAyari.YerelHandler());

        // Transient, so each resolve gets a new client from the factory; the logger and
        // TimeProvider are optional and arrive as null when they are not registered.
        services.TryAddTransient<IGuncellemeIstemcisi>(sp => new GuncellemeIstemcisi(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("ErpUpdate"),
            sp.GetRequiredService<ErpUpdateOptions>(),
            sp.GetService<ILogger<GuncellemeIstemcisi>>(),
            sp.GetService<TimeProvider>()));

        // Singleton, so one OnbellekKimlikKaynagi and its derived licensing options serve every
        // Oku call.
        services.TryAddSingleton<ICihazKimligiKaynagi>(sp => new OnbellekKimlikKaynagi(
            sp.GetRequiredService<ErpUpdateOptions>(),
            sp.GetService<ILogger<OnbellekKimlikKaynagi>>()));

        services.TryAddSingleton<IGuncellemeSagligi>(sp => new HealthzSagligi(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("ErpUpdateSaglik"),
            sp.GetService<ILogger<HealthzSagligi>>()));

        return services;
    }
}
