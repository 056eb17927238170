namespace Erp.Logo;

/// <summary>Önce dönem oranları, yoksa ana oranlar toplanır — toplam &lt;%100 ise
/// muhasebe zorunlu.</summary>
public static class MuhasebeGerekliKurali
{
    /// <summary>Dönemlik oranlar varsa toplam yalnız onlardan kurulur; yoksa ana oranlar.</summary>
    public static decimal ToplamOran(IReadOnlyList<decimal> donemOranlari, IReadOnlyList<decimal> anaOranlar)
    {
        // Period rates replace the main rates entirely, even if they sum to less.
        var l = donemOranlari.Count > 0 ? donemOranlari : anaOranlar;
        decimal t = 0;
        for (var i = 0; i < l.Count; i++) t += l[i];
        return t;
    }

    /// <summary>
    /// Rates are fractions, so 0.4 and 0.5 sum to 0.9, below 1, and accounting is required; an
    /// empty list sums to 0.
    /// </summary>
    public static bool Gerekli(decimal toplamOran) => toplamOran < 1m;
    public static bool Gerekli(IReadOnlyList<decimal> donemOranlari, IReadOnlyList<decimal> anaOranlar)
        => Gerekli(ToplamOran(donemOranlari, anaOranlar));
}
