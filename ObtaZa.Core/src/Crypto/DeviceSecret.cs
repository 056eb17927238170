using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ObtaZa.Core.Crypto;

/// <summary>
/// Cihaz gizlisiyle istek imzalama: nonce, zaman damgası ve HMAC-SHA256 istek MAC'i
/// (X-Device-Ts / X-Device-Nonce / X-Device-Mac başlıkları).
/// </summary>
public static class DeviceSecret
{
    /// <summary>128 bit rastgele nonce, küçük harf hex.</summary>
    public static string NewNonce() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    /// <summary>UTC, saniye hassasiyetinde ISO-8601 zaman damgası.</summary>
    public static string Ts(DateTimeOffset zaman) =>
        zaman.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// HMAC-SHA256(gizli, "METHOD\npath\nts\nnonce\nlicenseId\ndeviceId"), base64url.
    /// </summary>
    public static string Mac(string secret, string method, string path, string ts, string nonce,
        int licenseId, int deviceId)
    {
        ArgumentException.ThrowIfNullOrEmpty(secret);
        var metin = string.Join('\n', method.ToUpperInvariant(), path, ts, nonce,
            licenseId.ToString(CultureInfo.InvariantCulture), deviceId.ToString(CultureInfo.InvariantCulture));
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(metin));
        return System.Buffers.Text.Base64Url.EncodeToString(mac);
    }
}
