using System.Security.Cryptography;
using System.Text;

namespace Erp.Logo.Lobjects;

/// <summary>Logo parolası için DPAPI koruması (makine kapsamı, ek entropiyle).</summary>
public sealed class LogoParolaKoruyucu
{
    /// <summary>Parola kaydının DPAPI olduğunu gösteren ön ek.</summary>
    public const string Onek = "dpapi:";

    /// <summary>
    /// The same entropy string is required to decrypt. A different value makes every stored
    /// password unreadable.
    /// </summary>
    private readonly byte[] _entropi;
    public LogoParolaKoruyucu(string entropi) => _entropi = Encoding.UTF8.GetBytes(entropi);
    /// <summary>
    /// A value without the prefix is returned as is, as plain text.
    /// </summary>
    public string Coz(string kayit) =>
        kayit.StartsWith(Onek, StringComparison.Ordinal) ? CozCekirdek(kayit[Onek.Length..]) : kayit;
    public string Koru(string duz) => Onek + Sifrele(duz);

    public string Sifrele(string duz)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Logo parolası şifrelemesi (DPAPI) yalnız Windows'ta.");
        // Machine scope: any account on this machine can decrypt, but another machine cannot.
        var sonuc = ProtectedData.Protect(Encoding.UTF8.GetBytes(duz), _entropi, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(sonuc);
    }
    private string CozCekirdek(string base64)
    {
        // Off Windows, stored protected passwords become empty instead of throwing.
        if (!OperatingSystem.IsWindows())
            return "";
        try
        {
            var sonuc = ProtectedData.Unprotect(Convert.FromBase64String(base64), _entropi,
                DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(sonuc);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // BOZUK KAYIT — aynı makinede geçerli bir veri DEĞİLDİR. Hata fırlatılmaz:
            // Logo'ya parolasız bağlantı denemek temiz bir hata verir, çökme değil.
            return "";
        }
    }
}
