namespace Erp.Ajan.Isler;

/// <summary>
/// İşe giden bağlam. <see cref="Parametreler"/> işin parametrelerini taşır;
/// tek bir değer için <see cref="Parametre"/> kullanılır.
/// </summary>
public sealed record IsBaglami(
    Guid CalismaId,
    Tetik Tetik,
    string Kullanici,
    DateTimeOffset Baslangic,
    string ArsivKlasoru,
    IReadOnlyDictionary<string, string> Parametreler)
{
    /// <summary>Parametre sözlüğünden anahtar almanın yazım-güvenli yolu; yoksa null.</summary>
    public string? Parametre(string ad) => Parametreler.TryGetValue(ad, out var v) ? v : null;
}

public sealed record IsSonucu(
    IsDurumu Durum,
    string Ozet,
    string? RaporHtml = null,
    IReadOnlyList<Eposta.EpostaEki>? Ekler = null,
    IReadOnlyList<Kontrol.KontrolMaddesi>? Kontroller = null,
    IReadOnlyDictionary<string, string>? Degerler = null,
    string? Hata = null,
    string? EpostaHtml = null,
    IReadOnlyList<string>? EpostaGruplari = null,
    bool EpostaGonderme = false)
{
    /// <summary>
    /// These accessors let consumers iterate without null checks; each call on a null Degerler
    /// allocates a new empty dictionary.
    /// </summary>
    public IReadOnlyList<Eposta.EpostaEki> EklerVeyaBos => Ekler ?? [];
    public IReadOnlyList<Kontrol.KontrolMaddesi> KontrollerVeyaBos => Kontroller ?? [];
    public IReadOnlyDictionary<string, string> DegerlerVeyaBos => Degerler ?? new Dictionary<string, string>();

    /// <summary>
    /// A skipped result carries only the reason as Ozet; report, attachments and checks stay null
    /// and EpostaGonderme stays false.
    /// </summary>
    public static IsSonucu Atla(string neden) => new(IsDurumu.Atlandi, neden);
}
