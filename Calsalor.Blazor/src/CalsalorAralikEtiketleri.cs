/*
 * Holds the labels of a date-range filter, with Turkish texts as defaults. Two static tables each
 * pair a localization key with a `with`-based setter for one label. `Coz` starts from the shared
 * default instance and walks both tables in order. For each key that resolves to a non-empty
 * translation, it swaps in a new copy with that label replaced. `Etiket` turns a `CalsalorAralik`
 * value into its label text.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Localization;

namespace Calsalor.Blazor;

/// <summary>Tarih aralığı filtresinin metin çevirilerini taşıyan, host'un tamamen değiştirebildiği sınıf.</summary>
/// <remarks>
/// Varsayılanlar Türkçe metinleri taşır; <see cref="Coz"/> bir <see cref="IStringLocalizer"/>
/// üzerinden bulunan çevirileri bu varsayılanların üstüne uygular.
/// </remarks>
public sealed record CalsalorAralikEtiketleri
{
    /// <summary>Yaygın seçenekler için dil anahtarı — boş-değilse çeviri çözümünde kullanılır.</summary>
    private static readonly (string Anahtar, System.Func<CalsalorAralikEtiketleri, string, CalsalorAralikEtiketleri> Uygula)[] Eslem =
    [
        ("Aralik_Grup", (e, v) => e with { Grup = v }),
        ("Aralik_Bugun", (e, v) => e with { Bugun = v }),
        ("Aralik_BuHafta", (e, v) => e with { BuHafta = v }),
        ("Aralik_BuAy", (e, v) => e with { BuAy = v }),
        ("Aralik_BuYil", (e, v) => e with { BuYil = v }),
        ("Aralik_Tumu", (e, v) => e with { Tumu = v }),
        ("Aralik_TumKayitlar", (e, v) => e with { TumKayitlar = v }),
    ];

    /// <summary>Genişletilmiş seçenekler için dil anahtarı.</summary>
    private static readonly (string Anahtar, System.Func<CalsalorAralikEtiketleri, string, CalsalorAralikEtiketleri> Uygula)[] GenisEslem =
    [
        ("Aralik_Diger", (e, v) => e with { Diger = v }),
        ("Aralik_Dun", (e, v) => e with { Dun = v }),
        ("Aralik_GecenHafta", (e, v) => e with { GecenHafta = v }),
        ("Aralik_GecenAy", (e, v) => e with { GecenAy = v }),
        ("Aralik_BuCeyrek", (e, v) => e with { BuCeyrek = v }),
        ("Aralik_GecenCeyrek", (e, v) => e with { GecenCeyrek = v }),
        ("Aralik_GecenYil", (e, v) => e with { GecenYil = v }),
        ("Aralik_Son30Gun", (e, v) => e with { Son30Gun = v }),
        ("Aralik_Ozel", (e, v) => e with { Ozel = v }),
        ("Aralik_OzelIpucu", (e, v) => e with { OzelIpucu = v }),
        ("Aralik_Uygula", (e, v) => e with { Uygula = v }),
    ];

    /// <summary>Türkçe varsayılan etiketler.</summary>
    public static CalsalorAralikEtiketleri Varsayilan { get; } = new();

    /// <summary>Çözümlenmiş tüm dil anahtarları — host çeviri dosyasıyla doğrulamak isterse.</summary>
    public static IReadOnlyList<string> Anahtarlar { get; } =
        Eslem.Select(x => x.Anahtar).ToArray();
    /// <summary>
    /// Holds the extended-table keys in table order; `Anahtarlar` leaves these out, so a host
    /// checking a translation file needs both lists.
    /// </summary>
    public static IReadOnlyList<string> GenisAnahtarlar { get; } =
        GenisEslem.Select(x => x.Anahtar).ToArray();

    /// <summary>
    /// These defaults are what `Varsayilan` carries; setters in the tables copy the record with
    /// `with`, so the shared default instance is never changed.
    /// </summary>
    public string Grup { get; init; } = "Tarih aralığı";
    public string Bugun { get; init; } = "Bugün";
    public string BuHafta { get; init; } = "Bu hafta";
    public string BuAy { get; init; } = "Bu ay";
    public string BuYil { get; init; } = "Bu yıl";
    public string Tumu { get; init; } = "Tümü";
    public string TumKayitlar { get; init; } = "Tüm kayıtlar";
    /// <summary>
    /// `Etiket` never returns `Grup`, `TumKayitlar`, `Diger`, `OzelIpucu` or `Uygula`; they can
    /// only be changed through their keys in `Coz`.
    /// </summary>
    public string Diger { get; init; } = "Diğer";
    public string Dun { get; init; } = "Dün";
    public string GecenHafta { get; init; } = "Geçen hafta";
    public string GecenAy { get; init; } = "Geçen ay";
    public string BuCeyrek { get; init; } = "Bu çeyrek";
    public string GecenCeyrek { get; init; } = "Geçen çeyrek";
    public string GecenYil { get; init; } = "Geçen yıl";
    public string Son30Gun { get; init; } = "Son 30 gün";
    public string Ozel { get; init; } = "Özel aralık";
    public string OzelIpucu { get; init; } = "Takvimden başlangıç ve bitiş gününü seçin";
    public string Uygula { get; init; } = "Uygula";

    /// <summary>
    /// Any value not listed, including an out-of-range cast such as `(CalsalorAralik)99`, falls to
    /// the discard arm and gets `Tumu`, which is "Tümü" by default.
    /// </summary>
    public string Etiket(CalsalorAralik tur) => tur switch
    {
        CalsalorAralik.Bugun => Bugun,
        CalsalorAralik.Dun => Dun,
        CalsalorAralik.BuHafta => BuHafta,
        CalsalorAralik.GecenHafta => GecenHafta,
        CalsalorAralik.BuAy => BuAy,
        CalsalorAralik.GecenAy => GecenAy,
        CalsalorAralik.BuCeyrek => BuCeyrek,
        CalsalorAralik.GecenCeyrek => GecenCeyrek,
        CalsalorAralik.BuYil => BuYil,
        CalsalorAralik.GecenYil => GecenYil,
        CalsalorAralik.Son30Gun => Son30Gun,
        CalsalorAralik.Ozel => Ozel,
        _ => Tumu,
    };

    /// <summary>Verilen <see cref="IStringLocalizer"/>'dan ilgili anahtarları okuyarak etiket kümesini döndürür.</summary>
    /// <remarks>
    /// Bulunamayan ya da boş çeviriler atlanır; o alanlar varsayılan değerini korur.
    /// </remarks>
    public static CalsalorAralikEtiketleri Coz(IStringLocalizer localizer)
    {
        System.ArgumentNullException.ThrowIfNull(localizer);
        // Starting from the shared instance is fine because every step below builds a new record
        // rather than changing this one.
        var etiketler = Varsayilan;
        // Short keys come first, then extended keys; the keys are distinct, so each label is set
        // at most once.
        foreach (var (anahtar, uygula) in Eslem.Concat(GenisEslem))
        {
            var yerel = localizer[anahtar];
            // Only missing or empty values are skipped, so a whitespace-only translation still
            // replaces its label. For example, if "Aralik_Dun" is not found, `Dun` stays "Dün".
            if (yerel.ResourceNotFound || string.IsNullOrEmpty(yerel.Value)) continue;
            etiketler = uygula(etiketler, yerel.Value);
        }
        // If no key resolved, this is the same `Varsayilan` instance, not a copy.
        return etiketler;
    }
}
