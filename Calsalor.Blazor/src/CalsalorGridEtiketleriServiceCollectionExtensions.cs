using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Calsalor.Blazor;

/// <summary>Grid etiket kaynagini DI'ye baglayan yardimci.</summary>
public static class CalsalorGridEtiketleriServiceCollectionExtensions
{
    /// <summary>
    /// <typeparamref name="TResource"/> ile <see cref="IStringLocalizer{T}"/> alinir;
    /// etiketler calisma anindaki kultura gore cozulur.
    /// </summary>
    public static IServiceCollection AddCalsalorGridEtiketleri<TResource>(this IServiceCollection services)
    {
        // Transient, so each resolution wraps the localizer that the container returns at that
        // moment.
        services.AddTransient<ICalsalorGridEtiketKaynagi>(sp =>
            new LocalizerEtiketKaynagi(sp.GetRequiredService<IStringLocalizer<TResource>>()));
        return services;
    }

    private sealed class LocalizerEtiketKaynagi(IStringLocalizer localizer)
        : ICalsalorGridEtiketKaynagi
    {
        /// <summary>
        /// Coz runs on every call, so labels follow the culture active when Getir is called.
        /// </summary>
        public CalsalorGridEtiketleri Getir() => CalsalorGridEtiketleri.Coz(localizer);
    }
}
