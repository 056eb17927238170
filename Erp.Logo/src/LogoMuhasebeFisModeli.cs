/*
 * Models a Logo accounting voucher and its lines and checks them locally. Denetle collects every
 * problem rather than stopping at the first one. Kodlar returns the distinct account, cost-centre
 * and project codes as three case-insensitive sets.
 */
using System.Globalization;

namespace Erp.Logo;

/// <summary>Muhasebe fişinin tek satırı: hesap, borç/alacak ve isteğe bağlı masraf merkezi / proje.</summary>
public sealed record LogoMuhasebeFisSatiri(
    string HesapKodu,
    decimal Borc,
    decimal Alacak,
    string? Aciklama = null,
    string? MasrafMerkeziKodu = null,
    string? ProjeKodu = null);

/// <summary>Muhasebe fişi; <see cref="Tur"/> Logo fiş türü kodudur (1–7, <see cref="LogoMuhasebeFisTuru"/>).</summary>
public sealed record LogoMuhasebeFisi(
    string? Numara,
    DateOnly Tarih,
    int Tur,
    IReadOnlyList<LogoMuhasebeFisSatiri> Satirlar,
    string? BelgeNo = null,
    string? Aciklama = null)
{
    /// <summary>
    /// These totals sum the raw line amounts, so negative or over-precise amounts still count.
    /// Denetle compares the two.
    /// </summary>
    public decimal ToplamBorc => Satirlar.Sum(s => s.Borc);
    public decimal ToplamAlacak => Satirlar.Sum(s => s.Alacak);
}

/// <summary>Muhasebe fişinin gönderilmeden önceki yerel kuralları.</summary>
public static class LogoMuhasebeKurallari
{
    /// <summary>Fişteki her sorunu döner; boşsa fiş gönderilebilir.</summary>
    public static IReadOnlyList<string> Denetle(LogoMuhasebeFisi f)
    {
        var sorun = new List<string>();
        if (!LogoMuhasebeFisTuru.Gecerli(f.Tur))
            sorun.Add($"Muhasebe fiş türü {f.Tur} geçersiz (1–7).");
        // The default DateOnly value (0001-01-01) is treated as an empty date.
        if (f.Tarih == default)
            sorun.Add("Fiş tarihi boş.");
        // An empty voucher gets only this message, because both totals are 0 and the balance check
        // passes.
        if (f.Satirlar.Count == 0)
            sorun.Add("Fişte satır yok.");
        for (var i = 0; i < f.Satirlar.Count; i++)
        {
            var s = f.Satirlar[i];
            var no = (i + 1).ToString(CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(s.HesapKodu))
                sorun.Add($"Satır {no}: hesap kodu boş.");
            // The else-if skips the one-side check for a negative line. Both zero fails, since
            // false==false. Borc 100 with Alacak 0 passes.
            if (s.Borc < 0m || s.Alacak < 0m)
                sorun.Add($"Satır {no}: tutar eksi olamaz.");
            else if ((s.Borc > 0m) == (s.Alacak > 0m))
                sorun.Add($"Satır {no}: borç ya da alacaktan yalnız biri dolu olmalı.");
            // Decimal comparison ignores scale, so 10.500 passes. 10.005 rounds to 10.00, is not
            // equal, and is reported.
            if (decimal.Round(s.Borc, 2) != s.Borc || decimal.Round(s.Alacak, 2) != s.Alacak)
                sorun.Add($"Satır {no}: tutar en fazla 2 ondalık (kuruş) olmalı.");
        }
        // The totals are compared exactly; the 0.00 format is used only in the message.
        if (f.ToplamBorc != f.ToplamAlacak)
            sorun.Add("Borç toplamı (" + f.ToplamBorc.ToString("0.00", CultureInfo.InvariantCulture)
                + ") alacak toplamına (" + f.ToplamAlacak.ToString("0.00", CultureInfo.InvariantCulture) + ") eşit değil.");
        return sorun;
    }

    /// <summary>Fişin kullandığı hesap, masraf merkezi ve proje kodları (kırpılmış, büyük/küçük harf duyarsız).</summary>
    public static (IReadOnlySet<string> Hesaplar, IReadOnlySet<string> MasrafMerkezleri, IReadOnlySet<string> Projeler) Kodlar(LogoMuhasebeFisi f)
    {
        // Blanks are dropped and values trimmed, so "120.01" and "120.01 " count as one code.
        static HashSet<string> Kume(IEnumerable<string?> k) =>
            k.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return (Kume(f.Satirlar.Select(s => s.HesapKodu)), Kume(f.Satirlar.Select(s => s.MasrafMerkeziKodu)),
            Kume(f.Satirlar.Select(s => s.ProjeKodu)));
    }
}
