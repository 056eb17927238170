using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace Calsalor.Blazor.Auth;

/// <summary>
/// Oturum kancasi.
/// GiristeAsync: basarili dogrulamadan sonra, oturum acilmadan once cagrilir; Izin false ise giris reddedilir.
/// GecerliMiAsync: her cerez dogrulamasinda, oturum ve sure denetiminden sonra cagrilir; false cerezi reddeder.
/// </summary>
public interface ICalsalorOturumKancasi
{
    /// <summary>Giris karari (izin, hata ve oturum ayarlari)</summary>
    Task<CalsalorOturumKarari> GiristeAsync(CalsalorKullanici kullanici, HttpContext ctx, CancellationToken ct = default);

    /// <summary>Varsayilan true</summary>
    Task<bool> GecerliMiAsync(ClaimsPrincipal principal, HttpContext ctx, CancellationToken ct = default)
        => Task.FromResult(true);
}
