/*
 * Registers the Logo Object Server services in a dependency-injection container and can put the
 * write ledger in front of the caller. The base method uses TryAdd throughout, so anything the
 * host registered earlier for the same service is kept. The ledger method must run after the base
 * one. It removes the latest ILobjectsCagirici registration and re-adds one that builds a
 * DefterliLobjectsCagirici around whatever that registration produced, under the same lifetime.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

using Erp.Logo;
namespace Erp.Logo.Lobjects;

public static class LobjectsServisKaydi
{
    /// <summary>
    /// Tabanı kur: seçenekler, yazma lisansı, oturum yöneticisi, <see cref="BridgeLobjectsCagirici"/>,
    /// kanallı <see cref="ILobjectsCagirici"/> ve bağlantı testi.
    /// </summary>
    public static IServiceCollection AddErpLogoLobjects(this IServiceCollection s, string uygulamaKodu = "erp")
    {
        // Because this is TryAdd, an options instance that is already registered wins, and
        // uygulamaKodu is then ignored.
        s.TryAddSingleton(new LobjectsSecenekleri { UygulamaKodu = uygulamaKodu });
        s.TryAddSingleton<ILogoYazmaLisansi, SerbestLogoYazmaLisansi>();
        s.TryAddSingleton(sp => new LobjectsOturumYoneticisi(
            sp.GetRequiredService<ILogoYazmaLisansi>(),
            sp.GetRequiredService<ILogger<LobjectsOturumYoneticisi>>(),
            sp.GetRequiredService<LobjectsSecenekleri>()));
        s.TryAddSingleton(sp => new BridgeLobjectsCagirici(
            BridgeLobjectsCagirici.IstemciOlustur(),
            sp.GetRequiredService<ILogoYazmaLisansi>(),
            sp.GetRequiredService<ILogger<BridgeLobjectsCagirici>>()));

        s.TryAddSingleton<ILobjectsCagirici>(sp => new KanalliLobjectsCagirici(
            sp.GetRequiredService<LobjectsOturumYoneticisi>(),
            sp.GetRequiredService<BridgeLobjectsCagirici>()));

        s.TryAddScoped<ILobjectsBaglantiTesti, LobjectsBaglantiTesti>();
        return s;
    }

    /// <summary>
    /// Yazmaları <b>yazma defteri</b> süsünün arkasından dağıt.
    /// </summary>
    /// <param name="kaynak">Defter kayıtlarında yazmanın kaynağı.</param>
    /// <param name="tablo">Defter tablosunun tam adı; geçerli SQL tanımlayıcı.</param>
    /// <param name="baglanti">Defterin kendi bağlantı dizesi.</param>
    public static IServiceCollection AddErpLogoYazmaDefteri(this IServiceCollection s, string kaynak,
        string tablo, Func<IServiceProvider, string> baglanti,
        Func<IServiceProvider, string?>? kullanici = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(kaynak);
        SqlLogoYazmaDefteri.TabloAdi(tablo);

        // The connection string is not read here. The ledger gets a delegate that calls baglanti
        // with the provider when it needs one.
        s.TryAddSingleton(sp => new SqlLogoYazmaDefteri(() => baglanti(sp), tablo));
        s.TryAddSingleton<ILogoYazmaDefteri>(sp => sp.GetRequiredService<SqlLogoYazmaDefteri>());

        // En son kaydedilen çağırıcı defterle sarılır.
        var onceki = s.LastOrDefault(d => d.ServiceType == typeof(ILobjectsCagirici))
            ?? throw new InvalidOperationException("Önce AddErpLogoLobjects çağrılmalı.");

        // Removing the old descriptor first leaves only one, so the container hands out only the
        // wrapped caller. A second call to this method wraps the already wrapped caller again.
        s.Remove(onceki);
        s.Add(ServiceDescriptor.Describe(typeof(ILobjectsCagirici), sp => new DefterliLobjectsCagirici(
            Coz(sp, onceki),
            sp.GetRequiredService<ILogoYazmaDefteri>(),
            kaynak,
            sp.GetRequiredService<ILogger<DefterliLobjectsCagirici>>(),
            kullanici is null ? null : () => kullanici(sp)), onceki.Lifetime));
        return s;
    }

    /// <summary>
    /// Rebuilds the inner caller from the removed descriptor in one of three ways: a stored
    /// instance is reused, a factory is invoked with the same provider, or else the type is
    /// constructed through ActivatorUtilities. With the base registration this is the
    /// KanalliLobjectsCagirici singleton factory, which runs once because the decorator inherits
    /// the singleton lifetime.
    /// </summary>
    private static ILobjectsCagirici Coz(IServiceProvider sp, ServiceDescriptor d) =>
        (ILobjectsCagirici)(d.ImplementationInstance
            ?? d.ImplementationFactory?.Invoke(sp)
            ?? ActivatorUtilities.CreateInstance(sp, d.ImplementationType!));
}
