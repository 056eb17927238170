using Microsoft.AspNetCore.Components;

namespace Calsalor.Blazor;

/// <summary>
/// Arama-portu bileşenlerinin <i>saf</i> sınıf/nitelik-birleştirmesi:
/// <c>form-control calsalor-lookup-input [form-control-sm] [--ara] [--pasif] [is-invalid] [+ek]</c>.
/// Render/JS’ye bağlı olmadan birim-testlenebilir.
/// </summary>
public static class CalsalorLookupGorunum
{
    /// <summary>Giriş text/search input’un <c>class</c> değeri — yalnız bayraklarca dolu tokenlar.</summary>
    public static string GirisSinifi(bool sunucu, bool pasif, bool hatali, bool kompakt,
        string? ekSinif)
    {
        // Capacity 6 covers the two base tokens plus up to four flag tokens; the extra class may
        // grow the list.
        var s = new List<string>(6) { "form-control", "calsalor-lookup-input" };
        if (kompakt) s.Add("form-control-sm");
        if (sunucu) s.Add("calsalor-lookup-input--ara");
        if (pasif) s.Add("calsalor-lookup-input--pasif");
        if (hatali) s.Add("is-invalid");
        // The extra class is added last, after the flag tokens; surrounding whitespace is removed
        // but inner spaces are kept.
        if (!string.IsNullOrWhiteSpace(ekSinif)) s.Add(ekSinif.Trim());
        return string.Join(' ', s);
    }

    /// <summary>
    /// Ek niteliklerden <c>&lt;input&gt;</c>’a aktarılanlar — <c>class</c> adı büyük-küçük harften
    /// bağımsız ayıklanır, böylece DOM’da çift <c>class</c> oluşmaz. Boş/eksikse <c>null</c>.
    /// </summary>
    public static IReadOnlyDictionary<string, object>? GirisNitelikleri(
        IReadOnlyDictionary<string, object>? ek)
        => ek is null || ek.Count == 0
            ? null
            : ek.Keys.Any(k => string.Equals(k, "class", StringComparison.OrdinalIgnoreCase))
                ? ek.Where(kv => !string.Equals(kv.Key, "class", StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(kv => kv.Key, kv => kv.Value,
                        StringComparer.OrdinalIgnoreCase)
                : ek;

    /// <summary>
    /// Ek niteliklerdeki <c>class</c> değeri (ad büyük-küçük harften bağımsız); yoksa <c>null</c>.
    /// </summary>
    public static string? EkSinif(IReadOnlyDictionary<string, object>? ek)
        => ek?.FirstOrDefault(kv => string.Equals(kv.Key, "class",
            StringComparison.OrdinalIgnoreCase)).Value?.ToString();

    /// <summary>
    /// Açılır listenin <c>class</c> değeri — <c>--kompakt</c> yalnız kompakt kipte eklenir,
    /// <paramref name="listClass"/> doluysa sona eklenir.
    /// </summary>
    public static string ListeSinifi(bool kompakt, string? listClass)
    {
        string r = "calsalor-lookup-liste";
        if (kompakt) r += " calsalor-lookup-liste--kompakt";
        // The extra list class goes at the end; blank or whitespace-only values are dropped.
        return string.IsNullOrWhiteSpace(listClass) ? r : r + " " + listClass!.Trim();
    }
}
