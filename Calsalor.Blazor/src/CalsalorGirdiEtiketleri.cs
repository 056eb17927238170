/*
 * Supplies the user-facing texts for cleaning results and input errors. The Turkish set comes from
 * the property initializers, and an English set overrides all three of its texts. A caller picks a
 * set by culture with KultureGore, or with Coz, which starts from that same set and replaces each
 * text for which an IStringLocalizer holds a non-empty value. The chosen instance then turns
 * cleaning records into one summary line through OzetMetni, and an error code into a message
 * through HataMetni. Properties are init-only, so Coz builds a new instance with a with-expression
 * and leaves the shared static sets untouched.
 */
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Extensions.Localization;

namespace Calsalor.Blazor;

/// <summary>
/// Temizlik sonuçlarının ve girdi hatalarının kullanıcıya gösterilen metinleri.
/// </summary>
public sealed record CalsalorGirdiEtiketleri
{
    /// <summary>
    /// Built with no initializer, so it carries the Turkish texts from the property initializers
    /// below.
    /// </summary>
    public static CalsalorGirdiEtiketleri Varsayilan { get; } = new();

    /// <summary>
    /// Replaces all three properties, so no Turkish text leaks into this set.
    /// </summary>
    public static CalsalorGirdiEtiketleri Ingilizce { get; } = new()
    {
        Ozet = "Cleaned: {0}",
        Islemler = new Dictionary<CalsalorTemizlikIslemi, string>
        {
            [CalsalorTemizlikIslemi.SatirSonu] = "{0} hidden line break(s)",
            [CalsalorTemizlikIslemi.Sekme] = "{0} tab(s)",
            [CalsalorTemizlikIslemi.BolunmezBosluk] = "{0} non-breaking space(s)",
            [CalsalorTemizlikIslemi.SifirGenislik] = "{0} invisible character(s)",
            [CalsalorTemizlikIslemi.Bom] = "{0} BOM mark(s)",
            [CalsalorTemizlikIslemi.YumusakTire] = "{0} soft hyphen(s)",
            [CalsalorTemizlikIslemi.KontrolKarakteri] = "{0} control character(s)",
            [CalsalorTemizlikIslemi.BasSonBosluk] = "{0} leading/trailing space(s)",
            [CalsalorTemizlikIslemi.CiftBosluk] = "{0} extra space(s)",
            [CalsalorTemizlikIslemi.AraBosluk] = "{0} inner space(s)",
            [CalsalorTemizlikIslemi.AkilliTirnak] = "{0} smart quote(s)",
            [CalsalorTemizlikIslemi.UzunTire] = "{0} long dash(es)",
            [CalsalorTemizlikIslemi.ExcelMetinIsareti] = "Excel text marker (')",
            [CalsalorTemizlikIslemi.BuyukHarf] = "converted to upper case",
            [CalsalorTemizlikIslemi.ExcelTarihSeri] = "Excel date number converted to a date",
            [CalsalorTemizlikIslemi.TarihBicimi] = "date converted to dd.mm.yyyy",
            [CalsalorTemizlikIslemi.SayiBicimi] = "number separators fixed",
        },
        Hatalar = new Dictionary<CalsalorGirdiHatasi, string>
        {
            [CalsalorGirdiHatasi.BilimselGosterim] =
                "Excel turned this value into scientific notation (e.g. 1.23457E+11); " +
                "digits were lost. Format the cell as Text and copy again.",
            [CalsalorGirdiHatasi.KimlikKarakter] = "The ID number must contain digits only.",
            [CalsalorGirdiHatasi.KimlikBastakiSifir] =
                "9 digits entered; Excel may have dropped the leading zero. A tax ID has 10 digits, a national ID 11.",
            [CalsalorGirdiHatasi.KimlikUzunluk] = "A tax ID has 10 digits, a national ID 11.",
            [CalsalorGirdiHatasi.VknSaglama] = "Invalid tax ID (checksum does not match).",
            [CalsalorGirdiHatasi.TcknSaglama] = "Invalid national ID (checksum does not match).",
            [CalsalorGirdiHatasi.IbanGecersiz] = "Invalid IBAN (checksum does not match).",
            [CalsalorGirdiHatasi.EpostaGecersiz] = "Invalid e-mail address.",
            [CalsalorGirdiHatasi.SayiGecersiz] = "The number could not be read.",
            [CalsalorGirdiHatasi.TarihGecersiz] = "The date could not be read (dd.mm.yyyy).",
        },
    };

    /// <summary>
    /// Kültüre göre etiketleri seçer: İngilizce kültürde <see cref="Ingilizce"/>,
    /// diğerlerinde <see cref="Varsayilan"/> döner.
    /// </summary>
    /// <param name="kultur">Kültür; <c>null</c> ise <see cref="CultureInfo.CurrentUICulture"/>.</param>
    public static CalsalorGirdiEtiketleri KultureGore(CultureInfo? kultur = null) =>
        (kultur ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName == "en"
            ? Ingilizce
            : Varsayilan;

    /// <summary>
    /// The single placeholder receives the comma-joined parts built by OzetMetni, not a count.
    /// </summary>
    public string Ozet { get; init; } = "Temizlendi: {0}";
    /// <summary>
    /// Here "{0}" receives the count. Entries with no placeholder, such as the Excel text marker,
    /// silently drop it, because string.Format ignores unused arguments.
    /// </summary>
    public IReadOnlyDictionary<CalsalorTemizlikIslemi, string> Islemler { get; init; } = new Dictionary<CalsalorTemizlikIslemi, string>
    {
        [CalsalorTemizlikIslemi.SatirSonu] = "{0} gizli satır sonu",
        [CalsalorTemizlikIslemi.Sekme] = "{0} sekme",
        [CalsalorTemizlikIslemi.BolunmezBosluk] = "{0} bölünmez boşluk",
        [CalsalorTemizlikIslemi.SifirGenislik] = "{0} görünmez karakter",
        [CalsalorTemizlikIslemi.Bom] = "{0} BOM işareti",
        [CalsalorTemizlikIslemi.YumusakTire] = "{0} yumuşak tire",
        [CalsalorTemizlikIslemi.KontrolKarakteri] = "{0} kontrol karakteri",
        [CalsalorTemizlikIslemi.BasSonBosluk] = "{0} baş/son boşluk",
        [CalsalorTemizlikIslemi.CiftBosluk] = "{0} fazla boşluk",
        [CalsalorTemizlikIslemi.AraBosluk] = "{0} ara boşluk",
        [CalsalorTemizlikIslemi.AkilliTirnak] = "{0} akıllı tırnak",
        [CalsalorTemizlikIslemi.UzunTire] = "{0} uzun tire",
        [CalsalorTemizlikIslemi.ExcelMetinIsareti] = "Excel metin işareti (')",
        [CalsalorTemizlikIslemi.BuyukHarf] = "harfler büyütüldü",
        [CalsalorTemizlikIslemi.ExcelTarihSeri] = "Excel tarih sayısı tarihe çevrildi",
        [CalsalorTemizlikIslemi.TarihBicimi] = "tarih gg.aa.yyyy biçimine çevrildi",
        [CalsalorTemizlikIslemi.SayiBicimi] = "sayı ayırıcıları düzeltildi",
    };
    /// <summary>
    /// Has no entry for Yok, because HataMetni returns null for that code before any lookup.
    /// </summary>
    public IReadOnlyDictionary<CalsalorGirdiHatasi, string> Hatalar { get; init; } = new Dictionary<CalsalorGirdiHatasi, string>
    {
        [CalsalorGirdiHatasi.BilimselGosterim] =
            "Excel bu değeri bilimsel gösterime çevirmiş (ör. 1,23457E+11); haneler kayboldu. " +
            "Hücreyi Metin biçimine alıp yeniden kopyalayın.",
        [CalsalorGirdiHatasi.KimlikKarakter] = "Kimlik numarası yalnız rakamlardan oluşmalı.",
        [CalsalorGirdiHatasi.KimlikBastakiSifir] =
            "9 hane girildi; Excel baştaki sıfırı düşürmüş olabilir. VKN 10, TCKN 11 hanedir.",
        [CalsalorGirdiHatasi.KimlikUzunluk] = "VKN 10, TCKN 11 hane olmalı.",
        [CalsalorGirdiHatasi.VknSaglama] = "Vergi kimlik numarası geçersiz (sağlama tutmuyor).",
        [CalsalorGirdiHatasi.TcknSaglama] = "T.C. kimlik numarası geçersiz (sağlama tutmuyor).",
        [CalsalorGirdiHatasi.IbanGecersiz] = "IBAN geçersiz (TR + 24 rakam; sağlama tutmuyor).",
        [CalsalorGirdiHatasi.EpostaGecersiz] = "E-posta adresi geçersiz.",
        [CalsalorGirdiHatasi.SayiGecersiz] = "Sayı anlaşılamadı.",
        [CalsalorGirdiHatasi.TarihGecersiz] = "Tarih anlaşılamadı (gg.aa.yyyy).",
    };

    /// <summary>
    /// <see cref="Coz"/>'ün <see cref="IStringLocalizer"/> üzerinden okuduğu anahtarlar.
    /// </summary>
    public static IReadOnlyList<string> Anahtarlar { get; } =
        new[] { "Girdi_Ozet" }
        .Concat(Enum.GetValues<CalsalorTemizlikIslemi>().Select(i => $"Girdi_Islem_{i}"))
        .Concat(Enum.GetValues<CalsalorGirdiHatasi>()
            .Where(h => h != CalsalorGirdiHatasi.Yok)
            .Select(h => $"Girdi_Hata_{h}"))
        .ToArray();

    /// <summary>
    /// <see cref="IStringLocalizer"/>'dan etiket çözümler; bulunmayan ya da boş anahtar
    /// <see cref="KultureGore"/> ile seçilen etiketlerdeki metne düşer.</summary>
    public static CalsalorGirdiEtiketleri Coz(IStringLocalizer localizer, CultureInfo? kultur = null)
    {
        // Checked before KultureGore, so a null localizer fails fast even when no key would be
        // read.
        ArgumentNullException.ThrowIfNull(localizer);
        // The base set gives both the fallback texts and the exact key set to look up. A culture
        // such as "en-GB" gives "en" and picks the English set, while the invariant culture gives
        // "iv" and picks the Turkish one.
        var temel = KultureGore(kultur);
        // Turns a missing or empty resource into null, so each caller can use ?? to fall back to
        // the base text.
        string Anahtar(string a)
        {
            // A missing key is not an error here: the indexer still returns a LocalizedString,
            // marked with ResourceNotFound.
            var ls = localizer[a];
            // An empty string counts as missing, so a blank resource entry never erases a label.
            return ls.ResourceNotFound || string.IsNullOrEmpty(ls.Value) ? default! : ls.Value;
        }
        // Only the keys present in the base dictionary are looked up. They are built as in
        // Anahtarlar, for example "Girdi_Islem_Sekme".
        var islemler = temel.Islemler.ToDictionary(
            k => k.Key, k => Anahtar("Girdi_Islem_" + k.Key) ?? k.Value);
        // Keys follow the "Girdi_Hata_" + enum name pattern from Anahtarlar. There is no Yok key,
        // because the base set has none.
        var hatalar = temel.Hatalar.ToDictionary(
            k => k.Key, k => Anahtar("Girdi_Hata_" + k.Key) ?? k.Value);
        // The with-expression copies the base record, so the static Varsayilan and Ingilizce
        // instances stay unchanged.
        return temel with
        {
            Ozet = Anahtar("Girdi_Ozet") ?? temel.Ozet,
            Islemler = islemler,
            Hatalar = hatalar,
        };
    }

    /// <summary>Kalıbı doldurur (<see cref="Ozet"/>); tanımlı bir işlem yoksa sayısız adı yazılır.</summary>
    public string OzetMetni(IReadOnlyList<CalsalorTemizlikKaydi> islemler, CultureInfo? kultur = null)
    {
        // A null list throws, but an empty list is valid and handled just below.
        ArgumentNullException.ThrowIfNull(islemler);
        // An empty list gives null, not a summary with an empty body, so callers can use null to
        // hide the summary.
        if (islemler.Count == 0)
            return null!;
        // The culture here only formats the numbers. Label selection was already fixed by the
        // instance the method is called on.
        var k = kultur ?? CultureInfo.CurrentUICulture;
        // Records {SatirSonu, 2} and {Sekme, 1} with the Turkish set give "2 gizli satır sonu" and
        // "1 sekme". An operation with no label falls back to its enum name, which shows no count.
        // A label containing a stray brace makes string.Format throw FormatException.
        var parcalar = islemler.Select(x =>
            string.Format(k, Islemler.TryGetValue(x.Islem, out var s) ? s : x.Islem.ToString(), x.Adet));
        // Continuing the example, this gives "Temizlendi: 2 gizli satır sonu, 1 sekme".
        return string.Format(k, Ozet, string.Join(", ", parcalar));
    }

    /// <summary>
    /// Yok gives null, meaning no message is needed. A code with no entry falls back to its enum
    /// name, so a message is always returned.
    /// </summary>
    public string HataMetni(CalsalorGirdiHatasi hata) =>
        hata == CalsalorGirdiHatasi.Yok ? null! : Hatalar.TryGetValue(hata, out var s) ? s : hata.ToString();
}
