using Microsoft.Extensions.Localization;

namespace Calsalor.Blazor;

/// <summary>
/// Grafik bileşenlerinin kullandığı metinler: "Diğer" dilimi, boş veri iletisi, yükleniyor ve hata metinleri,
/// "Tekrar dene", "Ayrıntı" ve önceki döneme göre kıyas metni. Varsayılan değerler Türkçedir; yerelleştirilmiş
/// değerler <see cref="Coz"/> ile uygulanır.
/// </summary>
public sealed record CalsalorGrafikEtiketleri
{
    /// <summary>Küçük dilimlerin toplandığı "Diğer" diliminin adı.</summary>
    public string Diger { get; init; } = "Diğer";

    /// <summary>Gösterilecek veri olmadığında yazılan metin.</summary>
    public string VeriYok { get; init; } = "Bu dönem için gösterilecek veri yok.";

    /// <summary>Veri yüklenirken yazılan metin.</summary>
    public string Yukleniyor { get; init; } = "Yükleniyor…";

    /// <summary>Kart yüklenemediğinde yazılan metin.</summary>
    public string Hata { get; init; } = "Bu kart yüklenemedi.";

    /// <summary>Yeniden deneme düğmesinin metni.</summary>
    public string TekrarDene { get; init; } = "Tekrar dene";

    /// <summary>Ayrıntı düğmesinin metni.</summary>
    public string Ayrinti { get; init; } = "Ayrıntı";

    /// <summary>Değişim rozetinde önceki döneme kıyası belirten metin.</summary>
    public string OncekiDoneme { get; init; } = "önceki döneme göre";

    /// <summary>
    /// Varsayılan grafik etiketleri. Değişmez olduğundan bir kez oluşturulup paylaşılır.
    /// </summary>
    public static CalsalorGrafikEtiketleri Varsayilan { get; } = new();

    /// <summary>
    /// Each entry pairs a resource key with a with-copy setter, so adding a label needs only a
    /// property and one row here.
    /// </summary>
    private static readonly (string Resource, Func<CalsalorGrafikEtiketleri, string, CalsalorGrafikEtiketleri> Set)[] Eslem =
    [
        ("Grafik_Diger", (e, v) => e with { Diger = v }),
        ("Grafik_VeriYok", (e, v) => e with { VeriYok = v }),
        ("Grafik_Yukleniyor", (e, v) => e with { Yukleniyor = v }),
        ("Grafik_Hata", (e, v) => e with { Hata = v }),
        ("Grafik_TekrarDene", (e, v) => e with { TekrarDene = v }),
        ("Grafik_Ayrinti", (e, v) => e with { Ayrinti = v }),
        ("Grafik_OncekiDoneme", (e, v) => e with { OncekiDoneme = v }),
    ];

    /// <summary>Tüm grafik çeviri anahtarlarının adları.</summary>
    public static IReadOnlyList<string> Anahtarlar { get; } = Eslem.Select(x => x.Resource).ToArray();

    /// <summary>
    /// <see cref="IStringLocalizer"/>'dan grafik etiketlerini çözer: <see cref="Varsayilan"/>'dan başlar ve bulunan,
    /// boş olmayan her çeviriyi ilgili etikete uygular.
    /// </summary>
    /// <remarks>
    /// Çevirisi bulunmayan ya da boş olan anahtarlarda varsayılan metin kalır.
    /// </remarks>
    public static CalsalorGrafikEtiketleri Coz(IStringLocalizer localizer)
    {
        ArgumentNullException.ThrowIfNull(localizer);

        // Each step returns a new record, so Varsayilan itself is never changed.
        return Eslem.Aggregate(Varsayilan, (etiket, x) =>
        {
            var localized = localizer[x.Resource];
            // A found but empty translation also keeps the default, so a blank resource never
            // blanks a label.
            return !localized.ResourceNotFound && !string.IsNullOrEmpty(localized.Value)
                ? x.Set(etiket, localized.Value!)
                : etiket;
        });
    }
}
