/*
 * Protects secrets with ASP.NET Core Data Protection under a fixed purpose string. Unprotect
 * failures are turned into null so that callers can mark a secret as unreadable instead of
 * failing.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;

namespace Erp.Ajan.Ayarlar;

/// <summary>Microsoft Data Protection ile sırları korur. (Çözülemezse null döner.)</summary>
public sealed class DataProtectionSirKoruyucu : ISirKoruyucu
{
    private readonly IDataProtector _p;

    /// <summary>
    /// Data Protection isolates payloads by purpose string, so changing this text makes every
    /// stored secret unreadable.
    /// </summary>
    public DataProtectionSirKoruyucu(IDataProtectionProvider saglayici) =>
        _p = saglayici.CreateProtector("Erp.Ajan.Sir.v1");

    public string Koru(string duz) => _p.Protect(duz);

    public string? Coz(string korunmus)
    {
        try { return _p.Unprotect(korunmus); }
        catch (CryptographicException) { return null; }
    }
}
