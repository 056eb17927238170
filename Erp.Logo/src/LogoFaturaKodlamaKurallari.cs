namespace Erp.Logo;

/// <summary>Fatura satırı kodlamasının (hesap, masraf merkezi, proje) kuralları.</summary>
public static class LogoFaturaKodlamaKurallari
{
    /// <summary>
    /// Fatura muhasebeleşmiş mi: durum kolonu (<c>ACCOUNTED</c>) ya da bağlı muhasebe fişi
    /// (<c>ACCFICHEREF</c>) bunu gösterirse evet.
    /// </summary>
    public static bool Muhasebelesti(int muhasebeDurumu, int muhasebeFisRef) => muhasebeDurumu != 0 || muhasebeFisRef > 0;

    /// <summary>
    /// Yazılmış bir kodlamanın geri alma isteği: değişen her alana eski değeri yazar, doğrulanan
    /// (yoksa yeni) değeri bekler. Yazılmamış ya da değişmemişse <c>null</c>. Boş eski değer
    /// boş metin olarak gider (alanı temizler).
    /// </summary>
    public static LogoFaturaKodlama? GeriAlmaIstegi(LogoFaturaKodlamaSonucu s)
    {
        if (!s.Yazildi || s.FaturaRef is not int faturaRef) return null;
        var satirlar = s.Farklar.Where(f => f.Durum == "changed")
            .GroupBy(f => f.SatirRef)
            .Select(g => new LogoFaturaSatirKodu(g.Key,
                g.ToDictionary(f => f.Alan, f => f.Eski ?? "", StringComparer.OrdinalIgnoreCase),
                g.ToDictionary(f => f.Alan, f => f.Dogrulanan ?? f.Yeni ?? "", StringComparer.OrdinalIgnoreCase)))
            .ToList();
        return satirlar.Count == 0 ? null : new LogoFaturaKodlama(faturaRef, satirlar, s.FaturaNo);
    }
}
