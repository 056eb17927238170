using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ObtaZa.Core.Api;

namespace Erp.Licensing.Client;

/// <summary>
/// Offline aktivasyon istegi icin durumsuz yardimci: <see cref="Olustur"/> istek nesnesini, <see cref="Baytlar"/> baytlarini,
/// <see cref="DosyaAdi"/> onerilen dosya adini verir. Otomatik bir akis kurmaz; host istedigi an cagirir.
/// Nonce 16 rastgele bayttan uretilen 32 hex karakterdir.
/// </summary>
public static class CevrimdisiIstekUretici
{
    /// <summary>Seceneklerden, parmak izinden ve saatten <see cref="CevrimdisiIstek"/> kurar. <paramref name="parmakIzi"/> <c>null</c> ise <c>Fingerprint.Current</c>,
    /// <paramref name="saat"/> <c>null</c> ise <c>TimeProvider.System</c> kullanilir. Cihaz adi verilmemisse makine adi (bulunamazsa <c>"bilinmeyen"</c>) alinir.</summary>
    public static CevrimdisiIstek Olustur(
        ErpLicensingOptions secenekler,
        FingerprintInfo? parmakIzi = null,
        TimeProvider? saat = null)
    {
        ArgumentNullException.ThrowIfNull(secenekler);

        // The default fingerprint and system clock keep the host call short, while passing them in
        // gives tests a fixed fingerprint and time.
        var pi = parmakIzi ?? Fingerprint.Current;
        var utc = (saat ?? TimeProvider.System).GetUtcNow();
        return CevrimdisiIstek.Olustur(
            urun: secenekler.ProductCode,
            urunSurum: Bos(secenekler.UygulamaSurumu),
            lisansAnahtari: Bos(secenekler.LicenseKey),
            makine: Bos(secenekler.CihazAdi) ?? MakineAdi(),
            isletimSistemi: RuntimeInformation.OSDescription,
            pi.Value,
            pi.Parts,
            olusturma: utc,
            Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)));
    }

    /// <summary>Istegin disari tasinacak baytlari.</summary>
    public static byte[] Baytlar(CevrimdisiIstek istek) => CevrimdisiIstek.Baytlar(istek);

    /// <summary>Istek dosyasi icin onerilen ad: <c>&lt;urun&gt;-&lt;makine&gt;.lisans-istek</c>; harf ve rakam disi karakterler tireye cevrilir.</summary>
    public static string DosyaAdi(CevrimdisiIstek istek)
    {
        ArgumentNullException.ThrowIfNull(istek);
        return $"{Guvenli(istek.Urun)}-{Guvenli(istek.Makine)}.lisans-istek";
    }

    /// <summary>
    /// Blank or whitespace-only values become null, so an unset device name falls back to the
    /// machine name; for example " pc1 " becomes "pc1".
    /// </summary>
    private static string? Bos(string? deger) => string.IsNullOrWhiteSpace(deger) ? null : deger.Trim();

    private static string MakineAdi()
    {
        try
        {
            return Environment.MachineName;
        }
        catch (InvalidOperationException)
        {
            return "bilinmeyen";
        }
    }

    private static string Guvenli(string deger)
    {
        // Each non-alphanumeric character becomes a dash, and leading and trailing dashes are
        // trimmed; for example "ERP Pro/1" becomes "ERP-Pro-1", and "***" falls back to "cihaz".
        var temiz = new string(deger.Select(k => char.IsLetterOrDigit(k) ? k : '-').ToArray()).Trim('-');
        return temiz.Length == 0 ? "cihaz" : temiz;
    }
}
