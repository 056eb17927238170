using ObtaZa.Core.Api;
using ObtaZa.Core.Crypto;

namespace Erp.Licensing.Client.Cache;

/// <summary>Önbelleğe alınmış lisans izni: imzalı zarf + bu kurulumun cihaz kimlik bilgileri + en son bilinen sunucu saati.</summary>
public sealed record CachedLicense(GrantPayload Grant, SignedEnvelope Envelope, DeviceCredentials Device, DateTimeOffset LastServerTime, DateTimeOffset SavedAt)
{
    /// <summary>İzin ve zarfı birlikte, imzalı izin olarak.</summary>
    public SignedGrant Signed => new(Grant, Envelope);
}

/// <summary>Son başarılı izin aktarımının yerel kopyası. Sunucu erişilemezken çalışma buna dayanır.
/// <b>Saat geri alma koruması</b>: kaydedilen `lastServerTime` ile izindeki sunucu saatinden büyük olanı geçerlidir.</summary>
public interface ILicenseCache
{
    /// <summary>İmzası doğrulanan önbellek; dosya yoksa veya geçersizse `null`.</summary>
    CachedLicense? Read();

    /// <summary>İmzalı izni cihaz bilgileriyle kaydeder; `lastServerTime` ile izindeki sunucu saatinden büyük olanı saklanır.</summary>
    void Write(SignedGrant signed, DeviceCredentials device, DateTimeOffset lastServerTime);

    /// <summary>Önbelleği siler.</summary>
    void Clear();
}

/// <summary>Diskteki önbelleği koruyan şifreleme (ör. DPAPI).</summary>
public interface ISecretProtector
{
    /// <summary>Baytları korur.</summary>
    byte[] Protect(byte[] plain);

    /// <summary>Korunan baytları çözer.</summary>
    byte[] Unprotect(byte[] protectedBytes);
}
