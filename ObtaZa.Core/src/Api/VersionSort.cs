using System.Globalization;

namespace ObtaZa.Core.Api;

/// <summary>
/// Dört bileşenli "noktalı" sürümü TEK tamsayıya eşleyen taban-10000 sıralama anahtarı.
///
/// NUMERIK KIYAS KURALI: parça ASLA LEKSIYOGRAFİK değerlendirilmez; her noktalı
/// parça int.TryParse ile eşlenir (NumberStyles.None — boşluk/işaret/ondalık YOK).
/// Her bileşen aralığı 0..9999. Fazla (>4) parçalı sürüm format-hatası sayılır.
/// </summary>
public static class VersionSort
{
    public const int MaxComponent = 9999;   // her bileşenin ÜST SINIRI
    public const int MaxComponents = 4;     // 1..4 bileşen (ör. 1.3.0, 1.3.0.0; 1.3.0.0.0 = format-hatası)
    private const long Taban = 10000L;

    /// <summary>
    /// Geçerli olmayan giriş için false; true olan yerde <paramref name="sort"/> dolu.
    /// Geçerli biri = 1..4 noktalı bileşen, her biri yalnız rakamlardan oluşan 1..4 haneli sayı.
    /// `v` / `V` ön-eki kabul edilir.
    /// </summary>
    public static bool TryCompute(string? version, out long sort)
    {
        // Callers must check the return value, because a failure also leaves sort at 0.
        sort = 0;
        if (string.IsNullOrWhiteSpace(version))
        {
            return false;
        }
        // Trimming comes before the prefix strip, so " v1.2 " is accepted, but "v 1.2" fails on
        // the space.
        var v = version.Trim();
        // ön-önek (v/V): sıyrılır, KABUL. "v1.0.0" = "1.0.0".
        if (v.Length > 0 && (v[0] == 'v' || v[0] == 'V'))
        {
            v = v.Substring(1);
        }
        if (v.Length == 0)
        {
            return false;       // "v" tek
        }
        var parts = v.Split('.');
        if (parts.Length > MaxComponents)
        {
            return false;       // 5+ parça format-hatası
        }
        long num = 0;
        for (var i = 0; i < MaxComponents; i++)
        {
            long partValue = 0;
            if (i < parts.Length)
            {
                var p = parts[i];
                if (p.Length > 4 || p.Length == 0)
                {
                    return false; // 5 haneli ya da hiç parça yok (1.0. / "1..5") format-hata
                }
                // Rejecting anything but ASCII digits here leaves TryParse only plain digit
                // strings, so signs, spaces and other digit scripts never pass.
                for (var k = 0; k < p.Length; k++)
                {
                    if (p[k] < '0' || p[k] > '9')
                    {
                        return false;
                    }
                }
                if (!int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var n))
                {
                    return false;
                }
                if (n > MaxComponent)
                {
                    return false;       // 10000+ per bileşen format-hata
                }
                partValue = n;
            }
            // Each component takes four decimal places, e.g. "1.3.0" gives
            // ((1*10000+3)*10000+0)*10000+0 = 1000300000000. The largest key, 9999.9999.9999.9999,
            // stays below 10^16 and fits in a long.
            num = num * Taban + partValue;
        }
        sort = num;
        return true;
    }

    /// <summary>
    /// Fırlatan sürüm: biçim geçersizse <see cref="ArgumentException"/> atar.
    /// </summary>
    public static long Compute(string version) =>
        TryCompute(version, out var s)
            ? s
            : throw new ArgumentException($"Sürüm biçimi geçersiz: '{version}'. Beklenen: 1–4 sayısal bileşen (ör. 1.3.0), her biri 0..9999; ön-yayın eki kabul edilmez.", nameof(version));
}
