using Microsoft.Extensions.Localization;

namespace Calsalor.Blazor;

/// <summary>
/// Liste-tabanlı denetimlerin kalkan/rozet/ipucu metinleri. Verilmezse bileşen
/// <see cref="Varsayilan"/> (Türkçe) metinleri kullanır; <see cref="Coz"/> bir localizer’dan
/// bulunan ve boş olmayan kalemleri <c>Secici_</c> önekli anahtarlarla üzerine yazar.
/// <para>
/// Ortak anahtarlar: <c>Secici_Sec</c>, <c>Secici_Gozat</c>, <c>Secici_Temizle</c>,
/// <c>Secici_AraIpucu</c>, <c>Secici_Ipucu</c>, <c>Secici_Pasif</c>, <c>Secici_PasifleriGoster</c>,
/// <c>Secici_Kapat</c>; sunucu-kipine özel: <c>Secici_YazIpucu</c>, <c>Secici_Araniyor</c>,
/// <c>Secici_SonucYok</c>, <c>Secici_DahaFazla</c>, <c>Secici_KayitSayisi</c>.
/// </para>
/// </summary>
public sealed record CalsalorLookupEtiketleri
{
    public string Sec { get; init; } = "Seçin…";
    public string Gozat { get; init; } = "Gözat";
    public string Temizle { get; init; } = "Seçimi temizle";
    public string AraIpucu { get; init; } = "Herhangi bir kolonda ara…";
    public string Ipucu { get; init; } = "Seçmek için satıra tıklayın. Esc kapatır.";
    public string Pasif { get; init; } = "Pasif";
    public string PasifleriGoster { get; init; } = "Pasifleri göster";
    public string Kapat { get; init; } = "Kapat";
    public string YazIpucu { get; init; } = "Yazarak arayın…";
    public string Araniyor { get; init; } = "Aranıyor…";
    public string SonucYok { get; init; } = "Sonuç yok";
    public string DahaFazla { get; init; } = "Daha fazla yükle";
    /// <summary>
    /// {0} and {1} are format placeholders, so a translated value should keep both.
    /// </summary>
    public string KayitSayisi { get; init; } = "{0} / {1} kayıt";

    /// <summary>
    /// Varsayılan metinlerden başlayıp localizer’da bulunan, boş olmayan her anahtarın değerini uygular.
    /// </summary>
    public static CalsalorLookupEtiketleri Coz(IStringLocalizer localizer)
    {
        ArgumentNullException.ThrowIfNull(localizer);

        // Each record is immutable; every matched key produces a new copy through with, so
        // Varsayilan is never changed.
        CalsalorLookupEtiketleri sonuc = Varsayilan;
        // Server-mode keys are resolved after the common keys, so all 13 keys are always looked
        // up.
        foreach (var (anahtar, uygula) in Eslem.Concat(SunucuEslem))
        {
            LocalizedString metin = localizer[anahtar];
            // Missing or empty translations keep the Turkish default, so a half-filled resource
            // file still shows every label.
            if (!metin.ResourceNotFound && !string.IsNullOrEmpty(metin.Value))
                sonuc = uygula(sonuc, metin.Value);
        }
        return sonuc;
    }

    /// <summary>Varsayılan (Türkçe) metinler.</summary>
    public static CalsalorLookupEtiketleri Varsayilan { get; } = new();

    /// <summary>
    /// Each entry pairs a resource key with the property it overwrites; Anahtarlar is derived from
    /// this array, so adding a label here also lists its key.
    /// </summary>
    private static readonly (string Anahtar, Func<CalsalorLookupEtiketleri, string, CalsalorLookupEtiketleri> Uygula)[] Eslem =
    [
        ("Secici_Sec", (e, v) => e with { Sec = v }),
        ("Secici_Gozat", (e, v) => e with { Gozat = v }),
        ("Secici_Temizle", (e, v) => e with { Temizle = v }),
        ("Secici_AraIpucu", (e, v) => e with { AraIpucu = v }),
        ("Secici_Ipucu", (e, v) => e with { Ipucu = v }),
        ("Secici_Pasif", (e, v) => e with { Pasif = v }),
        ("Secici_PasifleriGoster", (e, v) => e with { PasifleriGoster = v }),
        ("Secici_Kapat", (e, v) => e with { Kapat = v })
    ];

    /// <summary>
    /// This array must be declared before SunucuAnahtarlar, because static initializers run in
    /// textual order and a later array would still be null.
    /// </summary>
    private static readonly (string Anahtar, Func<CalsalorLookupEtiketleri, string, CalsalorLookupEtiketleri> Uygula)[] SunucuEslem =
    [
        ("Secici_YazIpucu", (e, v) => e with { YazIpucu = v }),
        ("Secici_Araniyor", (e, v) => e with { Araniyor = v }),
        ("Secici_SonucYok", (e, v) => e with { SonucYok = v }),
        ("Secici_DahaFazla", (e, v) => e with { DahaFazla = v }),
        ("Secici_KayitSayisi", (e, v) => e with { KayitSayisi = v })
    ];

    /// <summary>Liste-tabanlı denetimlerin ortak 8 anahtarı.</summary>
    public static IReadOnlyList<string> Anahtarlar { get; } =
        [.. Eslem.Select(x => x.Anahtar)];

    /// <summary>Sunucu-kipine özel 5 anahtar.</summary>
    public static IReadOnlyList<string> SunucuAnahtarlar { get; } =
        [.. SunucuEslem.Select(x => x.Anahtar)];
}
