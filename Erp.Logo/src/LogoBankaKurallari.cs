/*
 * Checks a bank slip against the field limits below and collects every problem as a message
 * instead of stopping at the first, so an empty list means the slip passes. Text lengths are
 * measured after trimming surrounding whitespace. Kirp is separate from the check: it trims text,
 * cuts it to the given length and turns blank input into null.
 */
using System.Globalization;

namespace Erp.Logo;

/// <summary>Logo banka fişi alan sınırları ve denetimi.</summary>
public static class LogoBankaKurallari
{
    public const int NumaraAzami = 16;
    public const int AciklamaAzami = 50;
    public const int KodAzami = 16;
    /// <summary>Satır açıklaması en fazla 200 karakter; otomatik kırpılmaz.</summary>
    public const int SatirAciklamaAzami = 200;
    public const int BelgeNoAzami = 32;
    public const int IbanAzami = 50;

    /// <summary>Tek fişte en fazla satır.</summary>
    public const int SatirAzami = 999;

    /// <summary>Fişi denetler; bulunan sorunları döner (boşsa fiş geçerli).</summary>
    public static IReadOnlyList<string> Denetle(LogoBankaFisi f)
    {
        var sorun = new List<string>();

        // Yalnız tür 4 = Gönderilen Havale/EFT destekleniyor.
        if (f.Tur != LogoBankaFisTuru.GonderilenHavale)
        {
            sorun.Add(
                $"Banka fişi türü {f.Tur} desteklenmiyor (yalnız 4 = Gönderilen Havale/EFT).");
        }

        // A default DateOnly marks an unset date.
        if (f.Tarih == default)
        {
            sorun.Add("Fiş tarihi boş.");
        }
        // "~" numara denetiminden muaf.
        if (f.Numara is not null && f.Numara.Trim() != "~" && (f.Numara.Trim().Length == 0 || f.Numara.Trim().Length > NumaraAzami))
        {
            // A null number passes, but a number that is blank after trimming is reported here, as
            // is one over 16 characters.
            sorun.Add($"Fiş numarası boş ya da {NumaraAzami} karakterden uzun.");
        }
        // A blank code gets only the empty message, because the length check runs only for
        // non-blank codes.
        if (string.IsNullOrWhiteSpace(f.BankaHesapKodu))
        {
            sorun.Add("Banka hesap kodu boş.");
        }
        else if (f.BankaHesapKodu.Trim().Length > KodAzami)
        {
            sorun.Add($"Banka hesap kodu {KodAzami} karakterden uzun.");
        }
        if (f.Aciklama is not null && f.Aciklama.Trim().Length > AciklamaAzami)
        {
            sorun.Add($"Fiş açıklaması {AciklamaAzami} karakterden uzun.");
        }

        if (f.Satirlar.Count == 0)
        {
            sorun.Add("Fişte satır yok.");
        }
        // Rows past the limit are still checked one by one in the loop below.
        if (f.Satirlar.Count > SatirAzami)
        {
            sorun.Add($"Satır sayısı {SatirAzami}'u aşıyor.");
        }

        for (var i = 0; i < f.Satirlar.Count; i++)
        {
            var s = f.Satirlar[i];
            // Row numbers are 1-based and formatted with the invariant culture, so messages do not
            // depend on the current culture.
            var no = (i + 1).ToString(CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(s.CariKodu))
            {
                sorun.Add($"Satır {no}: cari kodu boş.");
            }
            else if (s.CariKodu.Trim().Length > KodAzami)
            {
                sorun.Add($"Satır {no}: cari kodu {KodAzami} karakterden uzun.");
            }
            if (s.Tutar <= 0m)
            {
                sorun.Add($"Satır {no}: tutar sıfırdan büyük olmalı.");
            }
            else if (decimal.Round(s.Tutar, 2) != s.Tutar)
            {
                // Decimal equality ignores trailing zeros, so 12.30 passes, while 12.345 rounds to
                // 12.34, differs, and is reported.
                sorun.Add($"Satır {no}: tutar en fazla 2 ondalık (kuruş) olmalı.");
            }
            if (s.Aciklama is not null && s.Aciklama.Trim().Length > SatirAciklamaAzami)
            {
                sorun.Add($"Satır {no}: açıklama {SatirAciklamaAzami} karakterden uzun.");
            }
            if (s.BelgeNo is not null && s.BelgeNo.Trim().Length > BelgeNoAzami)
            {
                sorun.Add($"Satır {no}: belge no {BelgeNoAzami} karakterden uzun.");
            }
            if (s.Iban is not null && s.Iban.Trim().Length > IbanAzami)
            {
                sorun.Add($"Satır {no}: IBAN {IbanAzami} karakterden uzun.");
            }
        }
        // The caller treats a non-empty list as a failed slip.
        return sorun;
    }

    /// <summary>Boş metinde null döner; uzun metni azami karaktere kırpar.</summary>
    public static string? Kirp(string? s, int azami) =>
        string.IsNullOrWhiteSpace(s)
            ? null
            : (s.Trim().Length <= azami ? s.Trim() : s.Trim()[..azami]);
}
