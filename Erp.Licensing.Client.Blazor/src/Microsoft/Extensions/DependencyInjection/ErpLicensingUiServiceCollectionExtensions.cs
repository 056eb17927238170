using Erp.Licensing.Client.Blazor;

using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Lisans yüzeyinin çeviri kaynağını DI'a bağlar; dil, host'un belirlediği
/// kültürle gelir.
/// </summary>
public static class ErpLicensingUiServiceCollectionExtensions
{
    /// <summary>
    /// <see cref="LisansStrings"/> çeviri kaynağını ve lisans yüzeyine özel
    /// hizmetleri DI'a ekler.
    /// </summary>
    public static IServiceCollection AddErpLicensingUi(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // AddLocalization supplies the IStringLocalizer<LisansStrings> that the chip and the
        // offline page inject; without it neither component can be created.
        services.AddLocalization();

        // TryAdd keeps a CevrimdisiYuzey the host registered first; being a singleton, every page
        // shares one options object and one store.
        services.TryAddSingleton<CevrimdisiYuzey>();

        return services;
    }
}
