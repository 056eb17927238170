namespace BorcTakip.Core.Isler;

/// <summary>Cari ünvandaki kişi adlarını maskeler; varsayılan kapalı, ayar açar.</summary>
public static class UnvanMaskesi
{
    /// <summary>
    /// Her kelimenin ilk harfi kalır, gerisi yıldız; en çok iki harfli kelimeler ve
    /// nokta içeren kısaltmalar (A.Ş.) aynen kalır.
    /// </summary>
    public static string? Maskele(string? unvan)
    {
        // Null, empty and whitespace-only titles come back unchanged.
        if (string.IsNullOrWhiteSpace(unvan)) return unvan;
        // Runs of spaces collapse into one space in the result. Only the space character splits
        // words; tabs stay inside a word.
        var kelimeler = unvan.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', kelimeler.Select(Sozcuk));
    }

    /// <summary>Ayar açıksa maskele, değilse aynen.</summary>
    public static string? Uygula(string? unvan, bool maskele) => maskele ? Maskele(unvan) : unvan;

    private static string Sozcuk(string s)
    {
        // Example: "Ali" becomes "A**", while "Ev" and "Ltd." stay unchanged.
        if (s.Length <= 2 || s.Contains('.')) return s;
        // If the word starts with a surrogate pair, both halves are kept so the pair is not split.
        var baş = char.IsSurrogate(s[0]) ? 2 : 1;
        return s[..baş] + new string('*', s.Length - baş);
    }
}
