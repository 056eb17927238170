using System.Globalization;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;

namespace Calsalor.Blazor.Auth;

/// <summary>
/// Oturum kancasının giriş kararı: izin, izin yoksa gösterilecek hata kodu ve oturumun
/// mutlak bitiş anı (<c>null</c> = çerezin kendi süresi).
/// </summary>
public sealed record CalsalorOturumKarari(bool Izin, string? Hata = null, DateTimeOffset? BitisUtc = null);

/// <summary>Giriş kararını principal'a ve oturum özelliklerine işler; çerez doğrulamasında geri okur.</summary>
public static class CalsalorOturumKarariUygulayici
{
    /// <summary>Kararda bitiş anı varsa <see cref="CalsalorClaim.OturumBitis"/> iddiası olarak ekler.</summary>
    public static ClaimsPrincipal Isle(ClaimsPrincipal principal, CalsalorOturumKarari? karar)
    {
        if (karar?.BitisUtc is { } bitis && principal.Identity is ClaimsIdentity kimlik)
            kimlik.AddClaim(new Claim(CalsalorClaim.OturumBitis, bitis.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)));
        return principal;
    }

    /// <summary>Oturum açma özellikleri: "beni hatırla" kalıcı çerez verir; bitiş anı çerezin süresini sınırlar.</summary>
    public static AuthenticationProperties Ozellikler(CalsalorOturumKarari? karar, bool hatirla)
        => new() { IsPersistent = hatirla, ExpiresUtc = karar?.BitisUtc };

    /// <summary>Principal'daki bitiş anı henüz gelmediyse (ya da hiç yoksa) true.</summary>
    public static bool SuresiGecmedi(ClaimsPrincipal principal, DateTimeOffset simdi)
    {
        string? deger = principal.FindFirst(CalsalorClaim.OturumBitis)?.Value;
        if (deger is null) return true;
        return long.TryParse(deger, NumberStyles.Integer, CultureInfo.InvariantCulture, out long saniye)
            && simdi < DateTimeOffset.FromUnixTimeSeconds(saniye);
    }
}
