namespace Calsalor.Blazor;

/// <summary>
/// Yeniden bağlanma ve oturum durumu sırasında gösterilen metinler ile buton etiketleri; yerelleştirilebilirdir.
/// <c>{0}</c> ilerleyen süreyle doldurulur.
/// </summary>
public sealed record CalsalorBaglantiEtiketleri
{
    /// <summary>Yeniden bağlanma sürerken.</summary>
    public string Baglaniyor { get; init; } = "Sunucuyla bağlantı yeniden kuruluyor…";

    /// <summary>Son başarısız denemeden sonra. <c>{0}</c>: sonraki otomatik denemeye kalan süre.</summary>
    public string TekrarDenenecek { get; init; } = "Bağlantı kurulamadı. {0} saniye sonra yeniden denenecek.";

    /// <summary>Yeniden denemeler bitip manuel tekrara girildiğinde.</summary>
    public string Basarisiz { get; init; } = "Sunucuya ulaşılamıyor. Sunucu yeniden açıldığında sayfa kendiliğinden yenilenecek.";

    /// <summary>Oturum sunucu tarafından duraklatıldığında.</summary>
    public string Duraklatildi { get; init; } = "Oturum sunucu tarafından duraklatıldı.";

    /// <summary>Oturuma devam edilemediğinde.</summary>
    public string DevamEdilemedi { get; init; } = "Oturuma devam edilemedi. Sayfayı yenileyin.";

    /// <summary><see cref="Basarisiz"/> hâlindeki buton.</summary>
    public string TekrarDene { get; init; } = "Yeniden dene";

    /// <summary><see cref="Duraklatildi"/> hâlindeki buton.</summary>
    public string DevamEt { get; init; } = "Devam et";

    /// <summary><see cref="DevamEdilemedi"/> hâlindeki buton.</summary>
    public string Yenile { get; init; } = "Sayfayı yenile";

    /// <summary>Varsayılan Türkçe metinler.</summary>
    public static CalsalorBaglantiEtiketleri Varsayilan { get; } = new();

    /// <summary>İngilizce metinler.</summary>
    public static CalsalorBaglantiEtiketleri Ingilizce { get; } = new()
    {
        Baglaniyor = "Reconnecting to the server…",
        TekrarDenenecek = "Could not reconnect. Retrying in {0} seconds.",
        Basarisiz = "The server is unreachable. The page will reload automatically when it is back.",
        Duraklatildi = "The session was paused by the server.",
        DevamEdilemedi = "The session could not be resumed. Please reload the page.",
        TekrarDene = "Retry",
        DevamEt = "Resume",
        Yenile = "Reload page"
    };

    /// <summary>
    /// Kültüre göre etiketler: İngilizce <c>en</c> için İngilizce, diğerleri için Türkçe.
    /// </summary>
    public static CalsalorBaglantiEtiketleri KultureGore(System.Globalization.CultureInfo? kultur = null) =>
        (kultur ?? System.Globalization.CultureInfo.CurrentUICulture).TwoLetterISOLanguageName == "en"
            ? Ingilizce
            : Varsayilan;
}
