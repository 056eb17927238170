#pragma warning disable CS1591
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;

namespace Calsalor.Blazor.Auth;

/// <summary>
/// 2. adım arası şifreli, kısa ömürlü (<see cref="Omur"/>) bilet — data protection ile korunur.
/// İçerik: <c>kullaniciAdi\njetonDamgasi\ndonus\nhatirla</c>; süresi dolan ya da kurcalanan bilet çözülemez.
/// </summary>
public sealed class CalsalorIkinciAdimBileti(IDataProtectionProvider saglayici)
{
    /// <summary>
    /// The ticket must be used within five minutes of issue; after that, unprotecting it throws.
    /// </summary>
    public static readonly TimeSpan Omur = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The purpose string isolates these tickets from other protectors; changing it makes every
    /// outstanding ticket unreadable.
    /// </summary>
    private readonly ITimeLimitedDataProtector _koruyucu = saglayici.CreateProtector("Calsalor.Blazor.Auth.IkinciAdim.v1").ToTimeLimitedDataProtector();

    /// <summary>
    /// Fields are newline-joined, so a newline inside any field changes the count and Coz rejects
    /// the ticket.
    /// </summary>
    public string Uret(CalsalorKullanici k, string? donus, bool hatirla)
        => _koruyucu.Protect($"{k.KullaniciAdi}\n{CalsalorSifirlamaJetonu.Damga(k)}\n{donus}\n{(hatirla ? "1" : "0")}", Omur);

    public (string KullaniciAdi, string Damga, string Donus, bool Hatirla)? Coz(string? bilet)
    {
        if (string.IsNullOrWhiteSpace(bilet)) return null;
        try
        {
            var ic = _koruyucu.Unprotect(bilet).Split('\n');
            // The return path is passed through GuvenliDonus with "/" as the fallback before use.
            return ic.Length == 4 ? (ic[0], ic[1], CalsalorKimlikUzantilari.GuvenliDonus(ic[2], "/"), ic[3] == "1") : null;
        }
        catch (CryptographicException) { return null; } // süre doldu / kurcalanmış bilet
    }
}
