/*
 * Binds LobjectsOptions from a configuration section, "Logo" by default, and registers
 * LobjectsProvider as a singleton that is also served as IErpProvider.
 */
using ERP.Core.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace ERP.Providers.Lobjects.DependencyInjection;

public static class LobjectsServiceExtensions
{
    public static IServiceCollection AddLobjectsProvider(
        this IServiceCollection services,
        IConfiguration configuration,
        string sectionName = "Logo")
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        // ValidateOnStart runs options validation when the host starts instead of at first use.
        services.AddOptions<LobjectsOptions>()
            .Bind(configuration.GetSection(sectionName))
            .ValidateOnStart();

        services.TryAddSingleton<LobjectsProvider>();
        // Forwarding resolves IErpProvider to the same LobjectsProvider instance, not a second
        // singleton.
        services.TryAddSingleton<IErpProvider>(sp => sp.GetRequiredService<LobjectsProvider>());

        return services;
    }
}
