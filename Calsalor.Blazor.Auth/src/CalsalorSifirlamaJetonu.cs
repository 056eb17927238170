using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.DataProtection;

namespace Calsalor.Blazor.Auth;

/// <summary>
/// Parola sıfırlama jetonu ve oturum damgası. Jeton, data protection ile korunan
/// <c>kullaniciAdi\ndamga</c> metnidir ve <see cref="CalsalorKimlikSecenekleri.SifirlamaJetonuOmru"/> kadar yaşar.
/// Damga parola özetinden ve oturum sürümünden türer: parola değişince değişir, hatalı girişte değişmez;
/// böylece jeton bir kez kullanılır ve eski oturumlar düşer.
/// </summary>
public sealed class CalsalorSifirlamaJetonu(IDataProtectionProvider saglayici, CalsalorKimlikSecenekleri secenekler)
{
    private readonly ITimeLimitedDataProtector _koruyucu = saglayici.CreateProtector("Calsalor.Blazor.Auth.Sifirlama.v1").ToTimeLimitedDataProtector();

    /// <summary>Kullanıcının şimdiki damgasıyla jeton üretir.</summary>
    public string Uret(CalsalorKullanici k)
        => _koruyucu.Protect($"{k.KullaniciAdi}\n{Damga(k)}", secenekler.SifirlamaJetonuOmru);

    /// <summary>Jetonu çözer; süresi dolmuş, kurcalanmış ya da boş jeton <c>null</c>.</summary>
    public (string KullaniciAdi, string Damga)? Coz(string? jeton)
    {
        if (string.IsNullOrWhiteSpace(jeton)) return null;
        try
        {
            var ic = _koruyucu.Unprotect(jeton).Split('\n');
            return ic.Length == 2 ? (ic[0], ic[1]) : null;
        }
        catch (CryptographicException) { return null; }
    }

    /// <summary>Kullanıcının oturum damgası: ad, parola özeti ve oturum sürümünün SHA-256 özeti.</summary>
    public static string Damga(CalsalorKullanici k)
    {
        byte[] ozet = SHA256.HashData(Encoding.UTF8.GetBytes($"{k.KullaniciAdi.ToUpperInvariant()}\n{k.ParolaOzeti}\n{k.OturumSurumu}"));
        return Convert.ToBase64String(ozet, 0, 18).Replace('+', '-').Replace('/', '_');
    }

    /// <summary>Verilen damga kullanıcının şimdiki damgasıyla tutuyor mu (sabit süreli karşılaştırma).</summary>
    public static bool DamgaUyarMi(CalsalorKullanici k, string? damga)
        => damga is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Damga(k)), Encoding.UTF8.GetBytes(damga));
}
