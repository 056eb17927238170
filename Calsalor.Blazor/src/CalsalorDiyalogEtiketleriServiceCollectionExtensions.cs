using Microsoft.Extensions.DependencyInjection;

namespace Calsalor.Blazor;

/// <summary>
/// <see cref="CalsalorDiyalogEtiketleri"/> icin DI kaydi: uygulama <c>AddLocalization</c>
/// ile kaynaklarini yukleyip bu metotla diyalog etiketlerini kendi kaynagina
/// baglar. Kullanim (Program.cs):
/// <code>
/// builder.Services.AddLocalization();
/// builder.Services.AddCalsalorDiyalogEtiketleri&lt;Resources.CalsalorDiyalog>();
/// </code>
/// Hic kaydedilmezse <see cref="CalsalorDiyalogEtiketleri.Varsayilan"/> kullanilir.
/// Kaynaktaki anahtarlar:
/// <code>
/// Diyalog_Kapat, Diyalog_Buyut, Diyalog_GeriYukle, Diyalog_OnayBaslik,
/// Diyalog_Evet, Diyalog_Vazgec, Diyalog_UyariBaslik, Diyalog_TehlikeEvet
/// </code>
/// (bkz. <see cref="CalsalorDiyalogEtiketleri.Anahtarlar"/>).
/// </summary>
public static class CalsalorDiyalogEtiketleriServiceCollectionExtensions
{
    /// <typeparam name="TResource">
    /// Localizer'in kaynak tipi (ör. <c>Resources.CalsalorDiyalog</c>).
    /// </typeparam>
    public static IServiceCollection AddCalsalorDiyalogEtiketleri<TResource>(
        this IServiceCollection services)
    {
        // Transient means every resolve builds a new source, and each Getir call runs Coz again.
        // Labels therefore follow the UI culture in effect when they are read rather than the
        // culture at registration. A second call adds another registration, and GetService returns
        // the last one.
        services.AddTransient<ICalsalorDiyalogEtiketKaynagi>(sp =>
            new LocalizerKaynagi(sp.GetRequiredService<Microsoft.Extensions.Localization.IStringLocalizer<TResource>>()));
        return services;
    }

    /// <summary>
    /// Adapter between the generic IStringLocalizer&lt;TResource&gt; and the non-generic Coz, so
    /// Coz need not know the resource type.
    /// </summary>
    private sealed class LocalizerKaynagi : ICalsalorDiyalogEtiketKaynagi
    {
        private readonly Microsoft.Extensions.Localization.IStringLocalizer yerel;
        /// <summary>
        /// The localizer comes from DI through GetRequiredService, so this source is built only
        /// when AddLocalization or another IStringLocalizer&lt;&gt; registration exists. Otherwise
        /// the resolve throws.
        /// </summary>
        public LocalizerKaynagi(Microsoft.Extensions.Localization.IStringLocalizer localizer) => yerel = localizer;
        /// <summary>
        /// Resolves all eight keys on every call, and nothing is cached between calls.
        /// </summary>
        public CalsalorDiyalogEtiketleri Getir() => CalsalorDiyalogEtiketleri.Coz(yerel);
    }
}
