/*
 * Registers the licensing client and license-gate services in a dependency injection container.
 * The two convenience overloads fill a new ErpLicensingOptions, either by binding a configuration
 * section or by running a callback, and pass it to the third overload. That overload validates the
 * options and registers the services. It registers each service as a singleton through TryAdd, so
 * any earlier registration of the same service type is kept. Factories run only on first
 * resolution, which is why one can depend on a service registered further down.
 */
using System;
using Erp.Licensing.Client;
using Erp.Licensing.Client.Cache;
using Erp.Licensing.Client.Gate;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>Host icin <see cref="IObtaZaClient"/> ve lisans kapisi servislerini kaydeder.</summary>
public static class ErpLicensingServiceCollectionExtensions
{
    /// <summary>Ayarlar <paramref name="sectionName"/> bolumunden (varsayilan <c>ErpLicensing</c>) baglanir.</summary>
    public static IServiceCollection AddErpLicensing(this IServiceCollection services, Microsoft.Extensions.Configuration.IConfiguration configuration, string sectionName = "ErpLicensing")
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        var options = new ErpLicensingOptions();
        // A missing section binds nothing, so the options keep their default values.
        configuration.GetSection(sectionName).Bind(options);
        return AddErpLicensing(services, options);
    }

    /// <summary>Ayarlar <paramref name="configure"/> callback'i ile doldurulur.</summary>
    public static IServiceCollection AddErpLicensing(this IServiceCollection services, Action<ErpLicensingOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        var options = new ErpLicensingOptions();
        configure(options);
        return AddErpLicensing(services, options);
    }

    /// <summary>Esas kayit: dogrulanmis <paramref name="options"/> singleton + <c>"ObtaZa"</c> adli <see cref="System.Net.Http.HttpClient"/> + <see cref="ObtaZaClient"/> singleton + lisans kapisi servisleri.</summary>
    public static IServiceCollection AddErpLicensing(this IServiceCollection services, ErpLicensingOptions options)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);

        // Validation runs before anything is registered, so options that fail it leave the
        // collection unchanged.
        options.Dogrula();
        // If options were already registered, that earlier instance is kept, and every factory
        // below resolves it rather than the instance validated here.
        services.TryAddSingleton(options);

        services.AddHttpClient("ObtaZa", http =>
        {
            // The timeout comes from the local options instance captured by this lambda, not the
            // registered one. For example, a TimeoutSec of 30 gives a 30-second limit.
            http.Timeout = TimeSpan.FromSeconds(options.TimeoutSec);
            http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        });

        // ISecretProtector is registered further down. This still works because it is only
        // resolved when this factory runs.
        services.TryAddSingleton<IInstallationIdentityStore>(sp =>
            new FileInstallationIdentityStore(sp.GetRequiredService<ErpLicensingOptions>(), sp.GetRequiredService<ISecretProtector>()));

        // Loggers are fetched with GetService, so the client receives null when logging is not
        // registered.
        services.TryAddSingleton<ObtaZaClient>(sp => new ObtaZaClient(
            sp.GetRequiredService<System.Net.Http.IHttpClientFactory>().CreateClient("ObtaZa"),
            sp.GetRequiredService<ErpLicensingOptions>(),
            sp.GetRequiredService<IInstallationIdentityStore>(),
            sp.GetService<ILogger<ObtaZaClient>>()));

        // Both interfaces forward to the one ObtaZaClient singleton, so they share a single client
        // and HttpClient instead of building separate instances.
        services.TryAddSingleton<IObtaZaClient>(sp => sp.GetRequiredService<ObtaZaClient>());
        services.TryAddSingleton<IInstallationEnrollmentClient>(sp => sp.GetRequiredService<ObtaZaClient>());

        // Lisans kapisi yuzeyi: gizli veri koruyucu, lisans onbellegi, offline depo,
        // iptal edilmis anahtar deposu ve LicenseGate.
        services.TryAddSingleton<ISecretProtector>(_ => new MachineSecretProtector());
        // The cache and the revoked key store below resolve the same ISecretProtector singleton as
        // the identity store.
        services.TryAddSingleton<ILicenseCache>(sp => new FileLicenseCache(
            sp.GetRequiredService<ErpLicensingOptions>(),
            sp.GetRequiredService<ISecretProtector>(),
            sp.GetService<ILogger<FileLicenseCache>>()));
        services.TryAddSingleton<IOfflineStore>(sp => new FileOfflineStore(
            sp.GetRequiredService<ErpLicensingOptions>(),
            sp.GetService<ILogger<FileOfflineStore>>()));
        services.TryAddSingleton<IRevokedKidStore>(sp => new FileRevokedKidStore(
            sp.GetRequiredService<ErpLicensingOptions>(),
            sp.GetRequiredService<ISecretProtector>(),
            sp.GetService<ILogger<FileRevokedKidStore>>()));
        // TimeProvider is optional here and is passed as null unless the host registers one.
        services.TryAddSingleton<ILicenseGate>(sp => new LicenseGate(
            sp.GetRequiredService<IObtaZaClient>(),
            sp.GetRequiredService<ErpLicensingOptions>(),
            sp.GetRequiredService<ILicenseCache>(),
            sp.GetRequiredService<IOfflineStore>(),
            sp.GetService<ILogger<LicenseGate>>(),
            sp.GetService<TimeProvider>(),
            sp.GetRequiredService<IRevokedKidStore>()));

        // Returns the same collection so calls can be chained.
        return services;
    }
}
