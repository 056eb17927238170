using System.Collections.Generic;
using System.Linq;

namespace Erp.Logo;

/// <summary>
/// Bir faturanin Logo'da bulunup duzeltilmesi ve kodlanmasi isleminin sonucu:
/// alan farklari, denetimler, yazilan ve atlanan alanlar.
/// </summary>
public sealed record LogoFaturaKodlamaSonucu(
    bool Basarili,
    bool Bulundu,
    int? FaturaRef,
    string FaturaNo,
    bool Muhasebelesti,
    bool Kuru,
    bool Yazildi,
    bool OtomatikGeriDonuldu,
    string SatirEslemesi,
    IReadOnlyList<LogoSatirAlanFarki> Farklar,
    IReadOnlyList<string> Denetimler,
    IReadOnlyList<string> Yazilan,
    IReadOnlyList<string> Atlanan,
    string Hata,
    string BaslikProjesi = null)
{
    /// <summary>
    /// Each count scans Farklar on every read and matches Durum by exact, case-sensitive string; a
    /// difference whose Durum is any other value falls into none of these counts.
    /// </summary>
    public int DegisenSayisi => Farklar.Count(f => f.Durum == "changed");
    public int KorunanSayisi => Farklar.Count(f => f.Durum == "kept");

    /// <summary>
    /// These three counts cover fields the correction left unapplied, kept apart from DegisenSayisi
    /// and KorunanSayisi so callers can report each outcome separately.
    /// </summary>
    public int BosaltilamayanSayisi => Farklar.Count(f => f.Durum == "not_cleared");
    public int ReddedilenSayisi => Farklar.Count(f => f.Durum == "rejected");
    public int CatismaSayisi => Farklar.Count(f => f.Durum == "conflict");
}

/// <summary>Bir faturanin okuyucu ozeti + satirlari.</summary>
public sealed record LogoFaturaDurumu(
    int Ref,
    string No,
    int Tur,
    bool Iptal,
    bool Muhasebelesti,
    int MuhasebeFisRef,
    decimal Net,
    decimal Kdv,
    decimal Brut,
    string Ettn,
    IReadOnlyList<LogoFaturaSatirDurumu> Satirlar,
    string BaslikProjesi = null);

/// <summary>Bir fatura satirinin okuyucu ozeti: satir no, tur, kodlar ve KDV tutarlari.</summary>
public sealed record LogoFaturaSatirDurumu(
    int Ref,
    int SatirNo,
    int SatirTuru,
    string? HesapKodu,
    string? MasrafMerkeziKodu,
    string? ProjeKodu,
    decimal KdvMatrahi,
    decimal KdvTutari);
