/*
 * Represents a customer-code condition as a single code, a range or a wildcard pattern. Each
 * static factory fills only its own properties and trims them, and the private init setters stop
 * callers from setting the others.
 */
namespace Erp.BorcKapama;

/// <summary>
/// Cari kodu koşulu: tek kod, aralık ya da joker kalıp.
/// </summary>
public sealed record CariKoduKosulu
{
    public string? Kod         { get; private init; }
    public string? Baslangic   { get; private init; }
    public string? Bitis       { get; private init; }
    public string? JokerKalip  { get; private init; }

    public static CariKoduKosulu Tek(string kod)                       => new() { Kod = Gerekli(kod, nameof(kod)) };
    public static CariKoduKosulu Aralik(string? baslangic, string? bitis)
    {
        // The range is rejected only when both ends are blank; a single blank end becomes null, so
        // Aralik(" ", "C200") leaves Baslangic null and Bitis "C200".
        if (string.IsNullOrWhiteSpace(baslangic) && string.IsNullOrWhiteSpace(bitis))
            throw new ArgumentException("Aralığın en az bir ucu dolu olmalı.");
        return new() { Baslangic = Bos(baslangic), Bitis = Bos(bitis) };
    }
    public static CariKoduKosulu Joker(string kalip)                   => new() { JokerKalip = Gerekli(kalip, nameof(kalip)) };

    private static string Gerekli(string s, string ad)
        => !string.IsNullOrWhiteSpace(s) ? s.Trim()
                                         : throw new ArgumentException("Boş olamaz.", ad);
    private static string? Bos(string? s)
        => !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;
}
