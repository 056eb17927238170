namespace Calsalor.Blazor;

/// <summary>
/// <see cref="CalsalorDiyalog"/> bileseninin iceride kullandigi etiketler:
/// yerlesik butonlar (Kapat, Buyut, Geri yukle) ile onay iletisimindeki baslik ve buton yazilari.
/// </summary>
/// <remarks>
/// Degerler cagiran uygulamanin kendi localizer kaynagindan DI uzerinden verilebilir
/// ( <see cref="ICalsalorDiyalogEtiketKaynagi"/> + <see cref="CalsalorDiyalogEtiketleriServiceCollectionExtensions"/> );
/// kayit yoksa <see cref="Varsayilan"/> kullanilir.
/// </remarks>
public sealed record CalsalorDiyalogEtiketleri
{
    /// <summary>Varsayilan Turkce degerler.</summary>
    public static CalsalorDiyalogEtiketleri Varsayilan { get; } = new();

    /// <summary>
    /// Anahtar/deger esleme tablosu; hem <see cref="Coz"/>'un tabloyu okumasi hem de
    /// <see cref="Deger"/>'in anahtar adindan dogru alani bulmasi icin ayni kaynak.
    /// </summary>
    private static readonly (string Anahtar, Func<CalsalorDiyalogEtiketleri, string> Al, Func<CalsalorDiyalogEtiketleri, string, CalsalorDiyalogEtiketleri> Ayarla)[] Eslem =
    [
        ("Diyalog_Kapat", static e => e.Kapat, static (e, v) => e with { Kapat = v }),
        ("Diyalog_Buyut", static e => e.Buyut, static (e, v) => e with { Buyut = v }),
        ("Diyalog_GeriYukle", static e => e.GeriYukle, static (e, v) => e with { GeriYukle = v }),
        ("Diyalog_OnayBaslik", static e => e.OnayBaslik, static (e, v) => e with { OnayBaslik = v }),
        ("Diyalog_Evet", static e => e.Evet, static (e, v) => e with { Evet = v }),
        ("Diyalog_Vazgec", static e => e.Vazgec, static (e, v) => e with { Vazgec = v }),
        ("Diyalog_UyariBaslik", static e => e.UyariBaslik, static (e, v) => e with { UyariBaslik = v }),
        ("Diyalog_TehlikeEvet", static e => e.TehlikeEvet, static (e, v) => e with { TehlikeEvet = v }),
    ];

    /// <summary>
    /// Localizer'da aranan 8 anahtar; <see cref="CalsalorFolderPickerEtiketleri.Anahtarlar"/> ile
    /// karistirilmasin (farkli alan kumesi).
    /// </summary>
    public static IReadOnlyList<string> Anahtarlar { get; } = Eslem.Select(static x => x.Anahtar).ToArray();

    /// <summary>
    /// Verilen anahtarin (bkz. <see cref="Anahtarlar"/>) bu kayittaki degerini dondurur.
    /// </summary>
    public string Deger(string anahtar) => Eslem.First(x => x.Anahtar == anahtar).Al(this);

    public string Kapat { get; init; } = "Kapat";
    public string Buyut { get; init; } = "Büyüt";
    public string GeriYukle { get; init; } = "Geri yükle";
    public string OnayBaslik { get; init; } = "Onay";
    public string Evet { get; init; } = "Evet";
    public string Vazgec { get; init; } = "İptal";
    public string UyariBaslik { get; init; }
    public string TehlikeEvet { get; init; }

    /// <summary>
    /// Onay basligi: tehlikeliyken <see cref="UyariBaslik"/> doluysa o,
    /// aksi halde <see cref="OnayBaslik"/>.
    /// </summary>
    public string OnayBasligi(bool tehlike) => tehlike && !string.IsNullOrEmpty(UyariBaslik) ? UyariBaslik : OnayBaslik;

    /// <summary>
    /// Onay butonu yazisi: tehlikeliyken <see cref="TehlikeEvet"/> doluysa o,
    /// aksi halde <see cref="Evet"/>.
    /// </summary>
    public string EvetMetni(bool tehlike) => tehlike && !string.IsNullOrEmpty(TehlikeEvet) ? TehlikeEvet : Evet;

    /// <summary>
    /// Localizer'da bulunan ve bos olmayan degerleri <see cref="Varsayilan"/>'in uzerine yazar;
    /// bulunmayan ya da bos olan anahtarlarda varsayilan deger kalir.
    /// </summary>
    public static CalsalorDiyalogEtiketleri Coz(Microsoft.Extensions.Localization.IStringLocalizer localizer)
    {
        ArgumentNullException.ThrowIfNull(localizer);
        // Null is rejected up front so a missing localizer fails here rather than at the first key
        // lookup inside the loop.
        var s = Varsayilan;
        // Keys are applied one by one in table order. Each found value replaces only its own
        // field, so a resource with three of the eight keys gives three overrides and five
        // defaults.
        foreach (var (anahtar, _, ayarla) in Eslem)
        {
            // Reading the indexer can return a LocalizedString with ResourceNotFound set instead
            // of throwing, so a missing key is handled by the check below rather than by an
            // exception.
            var yerel = localizer[anahtar];
            // Both tests are needed. A missing key is skipped by ResourceNotFound, and a key
            // present with an empty value is skipped by IsNullOrEmpty. UyariBaslik and TehlikeEvet
            // have no default and stay null unless the resource fills them, so OnayBasligi and
            // EvetMetni fall back to OnayBaslik and Evet.
            if (!yerel.ResourceNotFound && !string.IsNullOrEmpty(yerel.Value)) s = ayarla(s, yerel.Value);
        }
        return s;
    }

    /// <summary>
    /// DI'da <see cref="ICalsalorDiyalogEtiketKaynagi"/> kayitliysa onun etiketlerini, degilse <see cref="Varsayilan"/>'i dondurur.
    /// </summary>
    public static CalsalorDiyalogEtiketleri DiDen(IServiceProvider? services)
        => (services?.GetService(typeof(ICalsalorDiyalogEtiketKaynagi)) as ICalsalorDiyalogEtiketKaynagi)?.Getir() ?? Varsayilan;
}
