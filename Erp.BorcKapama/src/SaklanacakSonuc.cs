using System.Text.Json.Serialization;
using Erp.Logo;

namespace Erp.BorcKapama;

/// <summary>
/// Uygulama sonucunun saklanabilir, düz veri hâli. Cari ve alacaklar nesne
/// olarak değil, yalnızca referanslarıyla (cari ref + döviz, alacak ref) tutulur;
/// tam sonuç <see cref="Coz"/> ile aynı plan üzerinden yeniden kurulur.
/// </summary>
public sealed record SaklanacakSonuc(
    IReadOnlyList<SaklanacakSonuc.Satir> Satirlar,
    bool Durduruldu,
    string? DurmaNedeni,
    IReadOnlyList<SaklanacakSonuc.Goruntu>? Goruntuler,
    int Firma,
    int Donem)
{
    /// <summary>
    /// The explicit init properties let the JSON serializer and "with" expressions set each field,
    /// while keeping the same names as the constructor parameters.
    /// </summary>
    public IReadOnlyList<Satir> Satirlar { get; init; } = Satirlar;
    public bool Durduruldu { get; init; } = Durduruldu;
    public string? DurmaNedeni { get; init; } = DurmaNedeni;
    public IReadOnlyList<Goruntu>? Goruntuler { get; init; } = Goruntuler;
    public int Firma { get; init; } = Firma;
    public int Donem { get; init; } = Donem;

    /// <summary>
    /// Uygulama sonucundan saklanacak alanları alır: her satır için cari ref,
    /// döviz, alacak ref, durum, Logo sonucu ve açıklama; her görüntü için cari
    /// ref, döviz ve önce/sonra satırları.
    /// </summary>
    public static SaklanacakSonuc Olustur(UygulamaSonucu u)
    {
        // Only references are stored, so the saved form does not depend on the shape of the
        // account or receivable objects.
        var satirlar = u.Satirlar.Select(s => new Satir(
            s.Cari.CariRef, s.Cari.Doviz, s.Alacak.Ref, s.Durum, s.Logo, s.Aciklama)).ToList();
        var goruntuler = u.Goruntuler?.Select(g => new Goruntu(
            g.Cari.CariRef, g.Cari.Doviz, g.Once, g.Sonra)).ToList();

        return new SaklanacakSonuc(satirlar, u.Durduruldu, u.DurmaNedeni, goruntuler, u.Firma, u.Donem);
    }

    /// <summary>
    /// Saklanan veriyi verilen plan üzerinden yeniden kurar. Cariler
    /// <c>CariRef</c> / <c>Doviz</c> ile, alacaklar carinin alacakları içinde
    /// <c>Ref</c> ile aranır; bulunamayan her kayıt için
    /// <see cref="InvalidDataException"/> atılır.
    /// </summary>
    public UygulamaSonucu Coz(KapamaPlani plan)
    {
        // Throws ArgumentException if the plan holds two accounts with the same CariRef and Doviz,
        // so each (ref, currency) pair must be unique in the plan. A null Doviz is a valid key of
        // its own.
        var cariler = plan.Cariler.ToDictionary(c => (c.CariRef, c.Doviz));

        var satirlar = Satirlar.Select(s =>
        {
            var cari = Bul(cariler, s.CariRef, s.Doviz);
            // Only this account's receivables are searched, so a receivable that was moved to
            // another account in the plan is also treated as missing. If refs repeat within the
            // account, the first match wins.
            var alacak = cari.Alacaklar.FirstOrDefault(a => a.Ref == s.AlacakRef)
                         ?? throw new InvalidDataException(
                             $"Saklanan sonuç planla uyuşmuyor: alacak {s.AlacakRef} planda yok.");
            return new SatirSonucu(cari, alacak, s.Durum, s.Logo, s.Aciklama);
        }).ToList();

        // A null Goruntuler stays null on rebuild; it is not turned into an empty list.
        var goruntuler = Goruntuler?
            .Select(g => new CariGoruntusu(Bul(cariler, g.CariRef, g.Doviz), g.Once, g.Sonra))
            .ToList();

        return new UygulamaSonucu(satirlar, Durduruldu, DurmaNedeni, goruntuler, Firma, Donem);
    }

    /// <summary>
    /// A null currency is printed as "-", and the number uses the invariant culture so the message
    /// reads the same under any locale.
    /// </summary>
    private static CariPlani Bul(
        Dictionary<(long, int?), CariPlani> cariler, long cariRef, int? doviz) =>
        cariler.TryGetValue((cariRef, doviz), out var c)
            ? c
            : throw new InvalidDataException(
                $"Saklanan sonuç planla uyuşmuyor: cari {cariRef} / döviz {doviz?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"} planda yok.");

    /// <summary>
    /// Saklanan satır sonucu: cari ve alacak yalnızca referanslarıyla tutulur.
    /// </summary>
    public sealed record Satir(long CariRef, int? Doviz, long AlacakRef,
        SatirDurumu Durum, LogoBorcKapamaSonucu Logo, string? Aciklama);

    /// <summary>Cari başına önce/sonra durum.</summary>
    public sealed record Goruntu(long CariRef, int? Doviz,
        IReadOnlyList<PaytransSatiri> Once, IReadOnlyList<PaytransSatiri> Sonra);
}
