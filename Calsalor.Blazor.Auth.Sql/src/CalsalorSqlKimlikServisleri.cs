/*
 * Registers the SQL user and audit stores as singletons, removing any earlier registrations of the
 * two interfaces so these replace them.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calsalor.Blazor.Auth.Sql;

/// <summary>MSSQL kimlik depolarının servis kaydı.</summary>
public static class CalsalorSqlKimlikServisleri
{
    /// <summary>MSSQL tabanlı kullanıcı + denetim deposu (ICalsalorKullaniciDeposu/ICalsalorKimlikDenetimi).</summary>
    public static IServiceCollection AddCalsalorSqlKimlikDeposu(this IServiceCollection services, Func<IServiceProvider, string> baglanti, string onek)
    {
        // Validating here makes a bad prefix throw during startup registration instead of when a
        // store is first resolved.
        CalsalorSqlKimlikSemasi.Tablo(onek, "KULLANICI"); // onek burada denetlenir
        services.RemoveAll<ICalsalorKullaniciDeposu>();
        services.RemoveAll<ICalsalorKimlikDenetimi>();
        // baglanti(sp) runs each time a store opens a connection, not once at registration.
        services.AddSingleton<ICalsalorKullaniciDeposu>(sp => new CalsalorSqlKullaniciDeposu(() => baglanti(sp), onek));
        services.AddSingleton<ICalsalorKimlikDenetimi>(sp => new CalsalorSqlKimlikDenetimi(() => baglanti(sp), onek));
        return services;
    }
}
