namespace Erp.BorcKapama;

/// <summary>
/// FIFO kapama planı: eşleşmesi olan cariler, atlanan cariler ve planın döviz ayrımıyla
/// kurulup kurulmadığı. Çalışma kaydında JSON olarak saklanır.
/// </summary>
public sealed record KapamaPlani(
    IReadOnlyList<CariPlani> Cariler,
    IReadOnlyList<AtlananCari> Atlananlar,
    bool DovizAyrimi)
{
    /// <summary>Tüm carilerdeki eşleşme sayısı.</summary>
    public int EslesmeSayisi => Cariler.Sum(c => c.Eslesmeler.Count);

    /// <summary>Tüm carilerde kapanacak toplam tutar.</summary>
    public decimal KapanacakToplam => Cariler.Sum(c => c.KapanacakToplam);
}

/// <summary>
/// Bir carinin (döviz ayrımı varsa bir dövizinin) planı: açık borçlar ve alacaklar vade
/// sırasıyla, eşleşmeler, alacakların işleneceği sıra ve kapanacak / kalan tutarlar.
/// </summary>
/// <param name="Doviz">Döviz ayrımıyla planlandıysa dövizin kodu; ayrımsız planda <c>null</c>.</param>
/// <param name="AlacakSirasi">Eşleşmesi olan alacakların ref'leri, işlenecekleri sırayla.</param>
public sealed record CariPlani(
    long CariRef,
    string CariKodu,
    string CariUnvan,
    int? Doviz,
    IReadOnlyList<PaytransSatiri> Borclar,
    IReadOnlyList<PaytransSatiri> Alacaklar,
    IReadOnlyList<Eslesme> Eslesmeler,
    IReadOnlyList<long> AlacakSirasi,
    decimal KapanacakToplam,
    decimal KalanBorc,
    decimal KalanAlacak)
{
    /// <summary>Carinin tüm borç ve alacakları TL mi.</summary>
    public bool YalnizTl => Borclar.Concat(Alacaklar).All(s => DovizKodu.TlMi(s.Doviz));
}

/// <summary>Plana alınmayan cari ve nedeni.</summary>
public sealed record AtlananCari(long CariRef, string CariKodu, int? Doviz, string Neden);

/// <summary>Raporda cari başına özet satırı.</summary>
public sealed record CariOzeti(
    string CariKodu,
    string CariUnvan,
    int? Doviz,
    int IslemSayisi,
    decimal KapatilanToplam,
    decimal KalanAcikBorc,
    decimal KalanAcikAlacak);

/// <summary>Logo'nun döviz türü kodları (PAYTRANS <c>TRCURR</c>).</summary>
public static class DovizKodu
{
    /// <summary>Yerel para birimi (dövizsiz hareket).</summary>
    public const int Yerel = 0;

    /// <summary>Döviz listesinde Türk lirası.</summary>
    public const int Tl = 160;

    /// <summary>Kod TL mi: yerel para birimi ya da döviz listesindeki TL.</summary>
    public static bool TlMi(int kod) => kod is Yerel or Tl;
}
