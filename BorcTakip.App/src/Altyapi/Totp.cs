/*
 * TOTP helpers for two-step sign-in: a 20-byte random Base32 secret, an otpauth URI and QR PNG for
 * authenticator apps, and code checks with 30-second steps, 6 digits and SHA1.
 */
using OtpNet;
using QRCoder;

namespace BorcTakip.App.Altyapi;

public static class Totp
{
    public const string Yayinci = "Borç Takip";

    public static string YeniSir() => Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));

    public static string OtpAuthAdresi(string sir, string kullanici) =>
        $"otpauth://totp/{Uri.EscapeDataString(Yayinci + ":" + kullanici)}?secret={sir}&issuer={Uri.EscapeDataString(Yayinci)}&digits=6&period=30";

    /// <summary>±30 sn pencereyle doğrular ve eşleşen adımı döndürür; aynı adım ikinci kez kabul edilmez.</summary>
    public static long? Dogrula(string sir, string kod, long sonAdim, DateTime utcSimdi)
    {
        // Non-digits are stripped, so "123 456" is accepted, and null counts as empty.
        kod = new string((kod ?? "").Where(char.IsDigit).ToArray());
        if (kod.Length != 6) return null;
        var istemci = new OtpNet.Totp(Base32Encoding.ToBytes(sir), 30, OtpHashMode.Sha1, 6);
        // One step is allowed on each side. The matched step must exceed sonAdim, so with sonAdim
        // 100 a code for step 100 returns null.
        return istemci.VerifyTotp(utcSimdi, kod, out long adim, new VerificationWindow(1, 1)) && adim > sonAdim ? adim : null;
    }

    public static string Kod(string sir, DateTime utc) => new OtpNet.Totp(Base32Encoding.ToBytes(sir), 30).ComputeTotp(utc);

    public static string QrPngBase64(string metin)
    {
        using var qr = new QRCodeGenerator();
        using var veri = qr.CreateQrCode(metin, QRCodeGenerator.ECCLevel.M);
        return Convert.ToBase64String(new PngByteQRCode(veri).GetGraphic(6, true));
    }

    /// <summary>
    /// Splits into blocks of 4 for manual entry, so a 32-character secret from 20 bytes becomes 8
    /// groups.
    /// </summary>
    public static string Grupla(string sir) => string.Join(' ', sir.Chunk(4).Select(c => new string(c)));
}
