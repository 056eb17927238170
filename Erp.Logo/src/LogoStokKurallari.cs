/*
 * Finds, before a stock card is sent, the inputs Logo would reject and returns them as readable
 * messages. KodDenetle checks one code and returns only its first failure, or null. Denetle calls
 * KodDenetle, then checks the name, type, tracking type, VAT rates, barcodes, prices and variants.
 * It collects every problem instead of stopping at the first, so an empty list means no check
 * failed.
 */
using System.Globalization;

namespace Erp.Logo;

/// <summary>Logo stok kart kurallarının çekirdeği.</summary>
/// <remarks>
/// Stok kodu, adı, türü, takip türü, KDV oranları, barkodlar, fiyatlar ve
/// varyantlarda Logo'nun reddedeceği girdileri gönderilmeden önce bulur.
/// </remarks>
public static class LogoStokKurallari
{
    /// <summary>Logo stok kodu en fazla 25 karakter.</summary>
    public const int KodAzamiUzunluk = 25;

    /// <summary>Logo malzeme adı en fazla 51 karakter.</summary>
    public const int AdAzamiUzunluk = 51;

    /// <summary>Logo varyant kodu en fazla 25 karakter.</summary>
    public const int VaryantKodAzamiUzunluk = 25;

    /// <summary>Logo varyant adı en fazla 51 karakter.</summary>
    public const int VaryantAdAzamiUzunluk = 51;

    /// <summary>Tek bir stok kodunun gerekçesi; tamamsa <c>null</c>.</summary>
    public static string? KodDenetle(string? kod)
    {
        // Whitespace-only codes count as empty, so the length and normalization checks below only
        // see non-blank codes.
        if (string.IsNullOrWhiteSpace(kod))
            return "Stok kodu boş.";
        if (kod.Length > KodAzamiUzunluk)
            return $"Logo stok kodu en fazla {KodAzamiUzunluk} karakter ({kod.Length}).";
        // A code that changes under LogoKodu.Normalize is rejected, and the message shows the
        // normalized form so the caller can send that instead.
        if (LogoKodu.Normalize(kod) != kod)
            return "Stok kodu normal biçimde değil (beklenen: " + LogoKodu.Normalize(kod) + ").";
        return null;
    }

    /// <summary>Stok kartının gönderilmeden önce bulunan her sorunu.</summary>
    public static IReadOnlyList<string> Denetle(LogoStokKart k)
    {
        var sorunlar = new List<string>();

        // A code problem is added to the list but does not stop the remaining checks.
        var kod = KodDenetle(k.Kod);
        if (kod is not null)
            sorunlar.Add(kod);

        if (string.IsNullOrWhiteSpace(k.Ad))
            sorunlar.Add("Malzeme adı boş.");
        else if (k.Ad.Length > AdAzamiUzunluk)
            sorunlar.Add($"Logo malzeme adı en fazla {AdAzamiUzunluk} karakter ({k.Ad.Length}).");

        if (!LogoStokTuru.Gecerli(k.Tur))
            sorunlar.Add($"Kart türü {k.Tur} desteklenmiyor (1 ticari mal, 10 hammadde, 11 yarı mamul, 12 mamul).");
        if (!LogoTakipTuru.Gecerli(k.TakipTuru))
            sorunlar.Add($"Takip türü {k.TakipTuru} geçersiz (0 yok, 1 lot, 2 seri).");

        // Null rates are skipped, so only rates that are set are checked. The invariant "0.##"
        // format prints a rate of 8.5 as "%8.5" and 18 as "%18".
        foreach (var (etiket, oran) in new[]
        {
            ("KDV", k.KdvOrani),
            ("Satış KDV", k.SatisKdvOrani),
            ("İade KDV", k.IadeKdvOrani),
        })
        {
            if (oran is not null && !LogoKdv.Gecerli(oran))
                sorunlar.Add(
                    etiket
                    + " oranı %"
                    + oran.Value.ToString("0.##", CultureInfo.InvariantCulture)
                    + " geçersiz (geçerli: %0, %1, %10, %20).");
        }

        // Each invalid barcode's message is prefixed with the barcode itself, so several failures
        // on one card stay distinguishable.
        foreach (var barkod in k.Barkodlar)
        {
            var sorun = LogoBarkod.Denetle(barkod.Barkod);
            if (sorun is not null)
                sorunlar.Add(barkod.Barkod + ": " + sorun);
        }

        // Grouping uses exact string equality, so codes that differ only in case are not
        // duplicates. A barcode that is both invalid and repeated gets two messages.
        foreach (var yinelenen in k.Barkodlar
            .GroupBy(b => b.Barkod)
            .Where(g => g.Count() > 1))
            sorunlar.Add(yinelenen.Key + ": barkod kartta birden çok kez.");

        foreach (var (etiket, fiyat) in new[]
        {
            ("Satış", k.SatisFiyati),
            ("Alış", k.AlisFiyati),
        })
        {
            // Null prices are skipped, and zero is allowed; only a negative amount is reported.
            if (fiyat is not null && fiyat.Tutar < 0)
                sorunlar.Add(etiket + " fiyatı eksi olamaz.");
        }

        foreach (var varyant in k.Varyantlar)
        {
            // A blank code and an overlong code share one message.
            if (string.IsNullOrWhiteSpace(varyant.Kod) || varyant.Kod.Length > VaryantKodAzamiUzunluk)
                sorunlar.Add($"Varyant kodu '{varyant.Kod}' boş ya da {VaryantKodAzamiUzunluk} karakterden uzun.");
            if (varyant.Ad.Length > VaryantAdAzamiUzunluk)
                sorunlar.Add($"Varyant adı '{varyant.Ad}' {VaryantAdAzamiUzunluk} karakterden uzun.");
            if (varyant.Ozellikler.Count == 0)
                sorunlar.Add("Varyant '" + varyant.Kod + "' özelliksiz.");
        }

        // Duplicate variant codes are matched exactly; several blank codes also count as
        // duplicates of each other.
        foreach (var yinelenen in k.Varyantlar
            .GroupBy(v => v.Kod)
            .Where(g => g.Count() > 1))
            sorunlar.Add("Varyant kodu '" + yinelenen.Key + "' birden çok kez.");

        return sorunlar;
    }
}
