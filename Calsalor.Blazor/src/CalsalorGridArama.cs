namespace Calsalor.Blazor;

/// <summary>
/// Grid arama kutularının yardımcıları: girilen metni sorguya dönüştürme (en az <see cref="VarsayilanEnAzKarakter"/>
/// karakter) ve aynı sorgunun art arda yeniden çalıştırılmasını önleme.
/// </summary>
public static class CalsalorGridArama
{
    /// <summary>Arama kutusunda varsayılan bekleme süresi (ms).</summary>
    public const int VarsayilanBeklemeMs = 400;

    /// <summary>Aramanın başlaması için varsayılan en az karakter sayısı.</summary>
    public const int VarsayilanEnAzKarakter = 2;

    /// <summary>
    /// Girdiyi kırpar; sonuç <paramref name="enAz"/> karakterden (en az 1) kısaysa <c>null</c>, değilse kırpılmış metni döndürür.
    /// </summary>
    public static string? Sorgu(string? girdi, int enAz = VarsayilanEnAzKarakter)
    {
        var sorgu = (girdi ?? "").Trim();
        // Math.Max keeps a zero or negative minimum from accepting an empty query.
        return sorgu.Length >= Math.Max(1, enAz) ? sorgu : null;
    }

    /// <summary>
    /// <paramref name="yeni"/> sorgu <paramref name="son"/> ile aynıysa <c>null</c> döndürür; değilse <paramref name="son"/>'u
    /// günceller ve <paramref name="yeni"/>'yi döndürür.
    /// </summary>
    public static string? Baslangic(string? yeni, ref string? son)
    {
        // Ordinal comparison makes a change in letter case count as a new query; two nulls are
        // equal and return null.
        if (string.Equals(yeni, son, StringComparison.Ordinal))
            return null;

        // son changes only when the query differs, so a repeat of the same text is still caught.
        son = yeni;
        return yeni;
    }
}
