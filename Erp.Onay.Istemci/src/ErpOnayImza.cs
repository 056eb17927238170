using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Erp.Onay.Istemci;

/// <summary>
/// Onay webhook'larının imzası: X-Erp-Onay-Zaman Unix saniyesi, X-Erp-Onay-Imza ise webhook sırrıyla
/// "{zaman}.{gövde}" üzerinde HMAC-SHA256'nın onaltılık yazımıdır.
/// </summary>
public static class ErpOnayImza
{
    /// <summary>
    /// İmza gövdeyle ve zamanla tutuyor ve zaman şimdiden en çok tolerans kadar uzaksa true döner.
    /// Boş sır hiçbir imzayı doğrulamaz.
    /// </summary>
    public static bool Dogrula(string? sir, string? zaman, string? imza, string govde, DateTimeOffset simdi, TimeSpan tolerans)
    {
        if (string.IsNullOrEmpty(sir) || string.IsNullOrEmpty(imza)
            || !long.TryParse(zaman, NumberStyles.None, CultureInfo.InvariantCulture, out var saniye))
            return false;
        if (Math.Abs(simdi.ToUnixTimeSeconds() - saniye) > tolerans.TotalSeconds) return false;

        byte[] gelen;
        try { gelen = Convert.FromHexString(imza); }
        catch (FormatException) { return false; }
        var beklenen = HMACSHA256.HashData(Encoding.UTF8.GetBytes(sir), Encoding.UTF8.GetBytes(zaman + "." + govde));
        return CryptographicOperations.FixedTimeEquals(beklenen, gelen);
    }
}
