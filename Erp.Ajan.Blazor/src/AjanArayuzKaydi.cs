using Microsoft.Extensions.DependencyInjection;

namespace Erp.Ajan.Blazor;

/// <summary>Ajan arayüzünün bu projedeki adı — <c>Erp.Licensing.Client.Blazor</c>'a bir alias.</summary>
/// <remarks>
/// Arayüz artık o paketin içinde yaşıyor; kabuk projeleri uyumlu kalsın diye iki kayıt da korunuyor.
/// </remarks>
public static class AjanArayuzKaydi
{
    /// <summary>
    /// Forwards unchanged to AddErpLicensingUi, so either registration name yields the same
    /// services.
    /// </summary>
    public static IServiceCollection AddErpAjanArayuzu(this IServiceCollection sv) => sv.AddErpLicensingUi();
}
