using System.Globalization;

namespace Calsalor.Blazor;

/// <summary>
/// Seçimli liste (<see cref="CalsalorSelect{TValue}"/>) ve öneri/otokomplet (<see cref="CalsalorAutocomplete{TItem,TKey}"/>)
/// bileşenleri için ortak, saf tutarlılık yardımcıları.
///
/// Seçili anahtar listede yoksa etiket sessizce boş kalmaz, "#Id" gösterilir; pasif kayıt seçiliyse
/// "Pasifleri göster" kapalıyken de listede kalır ve etiketine pasif eki eklenir.
/// </summary>
public static class CalsalorLookupSecim
{
    /// <summary>Anahtarın "seçilmemiş" sentinel'i mi (null veya <c>default</c>)?</summary>
    public static bool Bos<TKey>(TKey deger) => EqualityComparer<TKey>.Default.Equals(deger, default);

    /// <summary>Anahtarı olan öğeyi bulur. İlk eşleşmeyi döndürür; yoksa veya <paramref name="deger"/> boşsa <c>false</c>.</summary>
    public static (bool Bulundu, TItem Oge) Bul<TItem, TKey>(IEnumerable<TItem> items, Func<TItem, TKey> keyOf, TKey deger)
    {
        // A key equal to default means nothing is selected, so a default key never matches an item
        // even if the list holds one with that key.
        if (Bos(deger)) return (false, default!);
        // Linear scan; with duplicate keys the first item wins, which also decides the label shown
        // by Metin.
        foreach (var x in items)
            if (EqualityComparer<TKey>.Default.Equals(keyOf(x), deger)) return (true, x);
        // Callers must check Bulundu before using Oge, since it is default here.
        return (false, default!);
    }

    /// <summary>
    /// Seçili değerin kapalı kutudaki etiketi. Listede varsa adı; varsa ama pasifse adı + " · " + <paramref name="pasifEtiketi"/>;
    /// yoksa "#Id" — ASLA sessiz boş değil, böylece kullanıcı bir kaydın seçili olduğunu görür.
    /// </summary>
    public static string Metin<TItem, TKey>(IEnumerable<TItem> items, Func<TItem, TKey> keyOf, Func<TItem, string?> textOf, TKey deger, Func<TItem, bool>? isActive, string pasifEtiketi)
    {
        // No selection gives an empty label; only a set key that is missing from the list gets the
        // "#Id" form.
        if (Bos(deger)) return "";
        var (bulundu, oge) = Bul(items, keyOf, deger);
        // Invariant culture keeps numeric keys unformatted, e.g. key 12345 shows as "#12345"
        // rather than "#12.345".
        if (!bulundu) return "#" + Convert.ToString(deger, CultureInfo.InvariantCulture);
        var ad = textOf(oge);
        // With no isActive delegate every item counts as active, so the passive suffix is never
        // added.
        return isActive is null || isActive(oge) ? ad : ad + " · " + pasifEtiketi;
    }

    /// <summary>
    /// Liste üzerindeki "Pasifleri göster" onay kutusu için görünen öğeler. Kapatıldığında (<paramref name="pasifleriGoster"/> = <c>false</c>)
    /// pasif öğeler gizlenir — <b>ancak seçili değere sahip öğe aktif olmasa bile listede kalır</b>, böylece seçim kaybolmaz.
    /// </summary>
    public static IReadOnlyList<TItem> Gorunen<TItem, TKey>(IReadOnlyList<TItem> items, Func<TItem, TKey> keyOf, TKey deger, Func<TItem, bool>? isActive, bool pasifleriGoster) =>
        isActive is null || pasifleriGoster
            ? items
            : items.Where(x => isActive(x) || (!Bos(deger) && EqualityComparer<TKey>.Default.Equals(keyOf(x), deger))).ToList();

    /// <summary>Pasif öğelerin sayısı — isteğe bağlı uyarı metni için.</summary>
    public static int PasifSayisi<TItem>(IEnumerable<TItem> items, Func<TItem, bool>? isActive) => isActive is null ? 0 : items.Count(x => !isActive(x));
}
