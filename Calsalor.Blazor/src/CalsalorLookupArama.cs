namespace Calsalor.Blazor;


/// <summary>
/// Bir lookup sayfalama isteğinin geri dönüşü: <see cref="Items"/> ve (bildirildiyse) toplam.
/// Toplam yoksa “daha fazlasının kaldığı” kararı adet/sayfa-boyu buluşsalına düşer
/// (bkz. <see cref="CalsalorLookupArama.DahaVar"/>).
/// </summary>
public sealed record CalsalorLookupSayfa<TItem>(IReadOnlyList<TItem> Items, int? Toplam = null);

/// <summary>
/// Arama-portu bileşenlerinin ortak, <i>saf</i> arama-durumu yardımcıları: girdi normalleştirme,
/// vurgu hareketi, gözat başlangıcı ve “daha fazla” kararı — UI render/JS sınırının dışında
/// birim-testlenebilir.
/// </summary>
public static class CalsalorLookupArama
{
    /// <summary>Yazarken sunucu aramasından önce beklenen süre (0,25 sn).</summary>
    public const int VarsayilanBeklemeMs = 250;

    /// <summary>Sayfa başına kayıt.</summary>
    public const int VarsayilanSayfaBoyu = 50;

    /// <summary>PageUp/PageDown'da varsayılan sayfa adımı.</summary>
    public const int VarsayilanSayfaAdimi = 10;

    /// <summary>
    /// Girdinin ANLAMLI hâli: kenar boşlukları atılmış, boş/boşluk-yalnız <c>null</c> (= “filtresiz”).
    /// Boşluk-ortası korunur.
    /// </summary>
    public static string? Normallestir(string? metin)
        => string.IsNullOrWhiteSpace(metin) ? null : metin.Trim();

    /// <summary>
    /// Açıkken gelen gezi tuşunun hedef satır dizinini varsayılan sayfa adımıyla hesaplar.
    /// </summary>
    /// <param name="mevcut">Şu an vurgulu dizin (0 yoksa -1).</param>
    /// <param name="adet">Görünür satır sayısı.</param>
    /// <param name="tus">Event.key değeri.</param>
    public static int Vurgu(int mevcut, int adet, string tus)
        => Vurgu(mevcut, adet, tus, VarsayilanSayfaAdimi);

    /// <summary>
    /// Açıkken gelen gezi tuşunun hedef satır dizinini hesaplar; sonuç 0..<paramref name="adet"/>-1
    /// aralığına sıkıştırılır, sarma yoktur. Vurgu yokken aşağı yönlü tuşlar baştan, ArrowUp sondan
    /// başlar. Liste boşsa -1.
    /// </summary>
    /// <param name="mevcut">Şu an vurgulu dizin (yoksa -1).</param>
    /// <param name="adet">Görünür satır sayısı.</param>
    /// <param name="tus">Event.key değeri.</param>
    /// <param name="sayfa">PageUp/PageDown adımı (en az 1).</param>
    public static int Vurgu(int mevcut, int adet, string tus, int sayfa)
    {
        // An empty list has no valid index, so -1 means no highlight and every key is ignored.
        if (adet <= 0)
            return -1;

        // A page step of zero or less would leave PageUp/PageDown stuck in place, so it is raised
        // to 1.
        sayfa = Math.Max(1, sayfa);
        // Results are clamped, never wrapped: with 5 rows, ArrowDown at 4 stays at 4 and PageUp at
        // 2 with step 10 goes to 0. Other keys keep the current index, clamped when the list
        // shrank, so -1 stays -1.
        return tus switch
        {
            "ArrowDown" => mevcut >= 0 ? Math.Min(mevcut + 1, adet - 1) : 0,
            "ArrowUp" => mevcut < 0 ? adet - 1 : Math.Max(mevcut - 1, 0),
            "PageDown" => mevcut < 0 ? Math.Min(sayfa - 1, adet - 1) : Math.Min(mevcut + sayfa, adet - 1),
            "PageUp" => mevcut < 0 ? 0 : Math.Max(mevcut - sayfa, 0),
            "Home" => 0,
            "End" => adet - 1,
            _ => Math.Min(mevcut, adet - 1)
        };
    }

    /// <summary>
    /// Gözat açılırken kullanılacak başlangıç filtresi: yazılan metin seçili kaydın metniyle
    /// (kenar boşlukları hariç) aynıysa filtresiz (<c>null</c>), değilse yazılanın normal hâli.
    /// </summary>
    public static string? GozatBaslangici(string? yazilan, string? seciliMetin)
        => string.Equals((yazilan ?? "").Trim(), (seciliMetin ?? "").Trim(), StringComparison.Ordinal)
            ? null
            : Normallestir(yazilan);

    /// <summary>
    /// Anahtarla tanınan satır listesinde ok/sayfa tuşlarının hedef dizini: vurgu varsa ondan,
    /// yoksa (boş değilse) seçili kayıttan başlanır. Gezi tuşu değilse ya da hedef yoksa <c>null</c>.
    /// </summary>
    public static int? GozatVurgu<TItem, TKey>(IReadOnlyList<TItem> satirlar, Func<TItem, TKey> keyOf,
        bool vurguVar, TKey vurgu, TKey secili, string tus,
        int sayfa = VarsayilanSayfaAdimi)
    {
        // Home, End and every other key return null here, so the caller can let the input handle
        // them.
        if (tus != "ArrowDown" && tus != "ArrowUp" && tus != "PageDown" && tus != "PageUp")
            return null;

        EqualityComparer<TKey> esit = EqualityComparer<TKey>.Default;
        // With no highlight, movement starts from the selected record's key instead.
        TKey aktif = vurguVar ? vurgu : secili;
        int mevcut = -1;
        // An empty selection without a highlight is not searched for, so movement starts from -1
        // as if nothing were highlighted.
        if (vurguVar || !CalsalorLookupSecim.Bos(secili))
        {
            for (int i = 0; i < satirlar.Count; i++)
            {
                // The first row whose key matches wins; if none matches, mevcut stays -1 and
                // ArrowDown goes to row 0.
                if (esit.Equals(keyOf(satirlar[i]), aktif))
                {
                    mevcut = i;
                    break;
                }
            }
        }
        // Vurgu returns -1 only for an empty list, which becomes null.
        int sonraki = Vurgu(mevcut, satirlar.Count, tus, sayfa);
        return sonraki >= 0 ? sonraki : null;
    }

    /// <summary>
    /// “Daha fazlasının kaldığı” kararı:
    /// net toplam varsa <c>yuklu &lt; toplam</c>; yoksa aşırı-getirim buluşsalı —
    /// tam bir sayfa (<paramref name="sonGelen"/> ≥ <paramref name="sayfaBoyu"/>) geldiyse daha vardır.
    /// </summary>
    /// <param name="yuklu">Şu ana kadar yüklenen satır sayısı.</param>
    /// <param name="toplam">API’nin net toplamı; yoksa null.</param>
    /// <param name="sonGelen">Son sayfada gelen satır sayısı.</param>
    /// <param name="sayfaBoyu">Sayfa boyu (take).</param>
    public static bool DahaVar(int yuklu, int? toplam, int sonGelen, int sayfaBoyu)
        => toplam is { } t ? yuklu < t : sayfaBoyu > 0 && sonGelen >= sayfaBoyu;
}
