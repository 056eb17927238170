namespace Calsalor.Blazor;

/// <summary>
/// <see cref="CalsalorFolderPicker"/> bileseninin ekranda gosterdigi etiketler (Ust klasor, Git,
/// bos klasor bildirimi, Sec, Vazgec, Kapat, klasor bulunamadi bildirimi).
/// </summary>
/// <remarks>
/// Varsayilan Turkce degerler <see cref="Varsayilan"/>'dadir; <see cref="Coz"/> bunlari
/// localizer'daki <see cref="Anahtarlar"/> degerleriyle degistirir.
/// </remarks>
public sealed record CalsalorFolderPickerEtiketleri
{
    /// <summary>
    /// Parameterless constructor used by Varsayilan. All defaults come from the property
    /// initializers.
    /// </summary>
    public CalsalorFolderPickerEtiketleri()
    {
    }

    /// <summary>Varsayilan Turkce degerler.</summary>
    public static CalsalorFolderPickerEtiketleri Varsayilan { get; } = new();

    /// <summary>Localizer anahtari: <c>Folder.Up</c>.</summary>
    public string Yukari { get; init; } = "Üst klasör";
    /// <summary>Localizer anahtari: <c>Folder.Go</c>.</summary>
    public string Git { get; init; } = "Git";
    /// <summary>Localizer anahtari: <c>Folder.Empty</c>.</summary>
    public string Bos { get; init; } = "Bu klasörde alt klasör yok.";
    /// <summary>Localizer anahtari: <c>Folder.Select</c>.</summary>
    public string Sec { get; init; } = "Seç";
    /// <summary>Localizer anahtari: <c>Common.Cancel</c>.</summary>
    public string Vazgec { get; init; } = "Vazgeç";
    /// <summary>Localizer anahtari: <c>Common.Close</c>.</summary>
    public string Kapat { get; init; } = "Kapat";
    /// <summary>Localizer anahtari: <c>Folder.NotFound</c>.</summary>
    public string Bulunamadi { get; init; } = "Klasör bulunamadı.";

    /// <summary>
    /// Localizer'da bulunan ve bos olmayan degerleri <see cref="Varsayilan"/>'in uzerine yazar;
    /// bulunmayan ya da bos olan anahtarlarda varsayilan deger kalir.
    /// </summary>
    public static CalsalorFolderPickerEtiketleri Coz(Microsoft.Extensions.Localization.IStringLocalizer localizer)
    {
        // Null is rejected before any lookup, matching the dialog version.
        ArgumentNullException.ThrowIfNull(localizer);

        // The copy starts from the shared defaults. Varsayilan stays unchanged because `with`
        // returns new records.
        var s = Varsayilan;

        // Eslem is declared below this method but is a static field initialized before any static
        // member runs, so the table is ready here. Anahtarlar, declared after Eslem, reads it
        // during initialization, so Eslem must stay above Anahtarlar.
        foreach (var (ad, ayarla) in Eslem)
        {
            // Common.Cancel and Common.Close are shared-style keys, so one resource entry can
            // drive captions in more than one component.
            var yerel = localizer[ad];
            // A key that is missing or has an empty value leaves the Turkish default. For example,
            // with only Folder.Go set to "Go", Git becomes "Go" and the other six keep their
            // defaults.
            if (!yerel.ResourceNotFound && !string.IsNullOrEmpty(yerel.Value)) s = ayarla(s, yerel.Value);
        }
        return s;
    }

    /// <summary>
    /// Localizer anahtari ile ilgili alani ayarlayan fonksiyonun esleme tablosu.
    /// </summary>
    private static readonly (string Anahtar, Func<CalsalorFolderPickerEtiketleri, string, CalsalorFolderPickerEtiketleri> Ayarla)[] Eslem =
        {
            ("Folder.Up", static (e, v) => e with { Yukari = v }),
            ("Folder.Go", static (e, v) => e with { Git = v }),
            ("Folder.Empty", static (e, v) => e with { Bos = v }),
            ("Folder.Select", static (e, v) => e with { Sec = v }),
            ("Common.Cancel", static (e, v) => e with { Vazgec = v }),
            ("Common.Close", static (e, v) => e with { Kapat = v }),
            ("Folder.NotFound", static (e, v) => e with { Bulunamadi = v }),
        };

    /// <summary>
    /// <see cref="Coz"/>'un localizer'da aradigi anahtarlar.
    /// </summary>
    public static IReadOnlyList<string> Anahtarlar { get; } = Eslem.Select(static x => x.Anahtar).ToArray();
}
