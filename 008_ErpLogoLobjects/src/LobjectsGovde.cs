using System.Linq;

namespace Erp.Logo.Lobjects;

/// <summary>
/// LObjects kanalina gonderilen istek govdelerini kurar.
/// </summary>
public static class LobjectsGovde
{
    /// <summary>
    /// Optional text fields pass through B, so blank values go as null rather than empty strings;
    /// the first-row fields are sent as given.
    /// </summary>
    public static object Cari(LogoCariKart k) => new
    {
        TanimKodu = k.Kod, Unvan = k.Unvan, Ad = k.Ad, Soyad = k.Soyad, HesapTuru = k.Tur, TcKimlikNo = k.TcKimlikNo,
        Ulke = k.Ulke, IlKodu = k.Il, IlceKodu = k.Ilce, Adres1 = k.Adres, Telefon1 = k.Telefon, EMail1 = k.EPosta,
        OzelKod2 = k.OzelKod2, OzelKod3 = k.OzelKod3, OzelKod4 = k.OzelKod4, MuhasebeHesapKodu = k.MuhasebeKodu,
        SahisSirketi = k.SahisSirketi,
        TcknVkn = B(k.VergiNo), TaxOffice = B(k.VergiDairesi), TaxOfficeCode = B(k.VergiDairesiKodu),
        EFaturaKullanicisi = k.EFaturaKullanicisi, EFaturaSenaryosu = k.EFaturaSenaryosu, EFaturaPostaKutusu = B(k.EFaturaPostaKutusu),
        EArsivEMailAddress = B(k.EArsivEPosta), OzelKod1 = B(k.OzelKod1), OzelKod5 = B(k.OzelKod5),
        YetkiKodu = B(k.YetkiKodu), PaymentPlanCode = B(k.OdemePlaniKodu),
        RiskLimit = k.RiskLimiti, Adres2 = B(k.Adres2), Semt = B(k.Semt), PostaKodu = B(k.PostaKodu), UlkeKodu = B(k.UlkeKodu),
        Telefon2 = B(k.Telefon2), GsmTel1 = B(k.CepTelefonu), Fax1 = B(k.Faks), WebAddress = B(k.WebAdresi), ContactInfo = B(k.IlgiliKisi),
        Pasif = k.Pasif != false ? 1 : 0,
        Alis = k.KullanimYeri?.Alis, Satis = k.KullanimYeri?.Satis, Ithalat = k.KullanimYeri?.Ithalat,
        Ihracat = k.KullanimYeri?.Ihracat, Finans = k.KullanimYeri?.Finans,
        UserDef = LobjectsHazirlik.BosUzanti(),
        Ek = (object?)null,
    };

    /// <summary>Bos/bos-benzeri alanlar null — Logo'da "deger yok" semantigi.</summary>
    private static string? B(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Ledger account body with only code and name.
    /// </summary>
    public static object Muhasebe(LogoMuhasebeHesabi h) => new
    {
        TanimKodu = h.Kod, Adi = h.Ad, UserDef = LobjectsHazirlik.BosUzanti(), Ek = (object?)null,
    };

    public static object CariFis(LogoCariFis f) => new
    {
        Numara = string.IsNullOrWhiteSpace(f.Numara) ? "~" : f.Numara!.Trim(),
        BelgeNo = f.BelgeNo, Tarih = f.Tarih, Tur = f.Tur, Aciklama = f.Aciklama,
        Satirlar = f.Satirlar.Select((s, i) => new
        {
            Sira = i + 1, CariKod = s.CariKod, Borc = s.Borc, Alacak = s.Alacak, Aciklama = s.Aciklama,
            UserDef = LobjectsHazirlik.BosUzanti(),
        }).ToArray(),
        UserDef = LobjectsHazirlik.BosUzanti(),
        Ek = (object?)null,
    };
}
