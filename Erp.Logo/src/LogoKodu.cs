namespace Erp.Logo;

/// <summary>
/// Logo kodu kuralı: kodlar <b>nokta</b> ile ÖNEK.SIRA biçiminde; boşluklar noktaya çevrilir.
/// Cari kod alanı en fazla 17 karakter.
/// </summary>
public static class LogoKodu
{
    /// <summary>Logo cari kodu en fazla 17 karakter.</summary>
    public const int CariAzamiUzunluk = 17;

    public static string Normalize(string kod)
    {
        // Spaces become dots and dot runs collapse, so " ab  12 " becomes "AB.12".
        var n = (kod ?? "").Trim().Replace(' ', '.');
        while (n.Contains("..")) n = n.Replace("..", ".");
        return n.Trim('.').ToUpperInvariant();
    }

    public static string Uret(string onEk, string govde) => Normalize(onEk + govde);

    public static string OzelKod(string s) => (s ?? "").Trim().ToUpperInvariant();

    public static string? CariKoduDenetle(string kod)
    {
        if (string.IsNullOrWhiteSpace(kod)) return "Cari kodu boş.";
        // The length check runs on the code as given, before normalizing.
        if (kod.Length > CariAzamiUzunluk) return $"Logo cari kodu en fazla {CariAzamiUzunluk} karakter ({kod.Length}).";
        // The code must already equal its own normalized form, so "ab.1" is rejected and "AB.1" is
        // expected.
        if (Normalize(kod) != kod) return "Cari kodu normal biçimde değil (beklenen: " + Normalize(kod) + ").";
        return null;
    }

    /// <summary>Mevcut kodlardan en büyük sırayı çıkarır. <paramref name="hane"/> verilirse
    /// YALNIZ tam o haneli olanlar sayılır.</summary>
    public static long? EnBuyukSira(IEnumerable<string> kodlar, string onEk, int? hane = null, string sonek = "")
    {
        long? en = null;
        foreach (var k in kodlar)
        {
            // Prefix and suffix match ordinally and case-sensitively; null entries are skipped.
            if (k is null || !k.StartsWith(onEk, StringComparison.Ordinal)) continue;
            // The code must hold at least one character between prefix and suffix.
            if (!k.EndsWith(sonek, StringComparison.Ordinal) || k.Length <= onEk.Length + sonek.Length) continue;
            var g = k[onEk.Length..^sonek.Length];
            // With hane 3, "C.007" counts as 7 but "C.0070" is skipped.
            if (hane is not null && g.Length != hane) continue;
            // NumberStyles.None rejects signs, spaces and separators; an empty or all-skipped list
            // yields null.
            if (long.TryParse(g, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var s)
                && (en is null || s > en)) en = s;
        }
        return en;
    }

    /// <summary>LIKE kalıbı içinde [ % _ karakterlerini kaçışlar; aranan ön ek
    /// joker olarak yorumlanmaz.</summary>
    public static string LikeKacis(string onEk)
        => onEk.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
}
