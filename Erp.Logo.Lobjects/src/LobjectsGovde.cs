/*
 * Builds anonymous request bodies for account cards, ledger accounts and account slips, renaming
 * domain fields to the channel's English keys. The card body turns Pasif into Status 1 or 0. Its
 * usage flags become null when KullanimYeri is null. The slip body numbers its lines by position.
 */
using System.Linq;

namespace Erp.Logo.Lobjects;

/// <summary>
/// LObjects kanalina gonderilen istek govdelerini kurar.
/// </summary>
public static class LobjectsGovde
{
    /// <summary>
    /// Only the fields wrapped in B are trimmed and nulled when blank. Code, Title, Name, Email and
    /// the other direct fields are sent unchanged, including empty strings.
    /// </summary>
    public static object Cari(LogoCariKart k) => new
    {
        Code = k.Kod, Title = k.Unvan, Name = k.Ad, Surname = k.Soyad, Kind = k.Tur, IdentityNo = k.TcKimlikNo,
        CountryName = k.Ulke, City = k.Il, Town = k.Ilce, Address1 = k.Adres, Phone1 = k.Telefon, Email = k.EPosta,
        SpecialCode2 = k.OzelKod2, SpecialCode3 = k.OzelKod3, SpecialCode4 = k.OzelKod4, AccountingCode = k.MuhasebeKodu,
        IsPersonCompany = k.SahisSirketi,
        TaxNumber = B(k.VergiNo), TaxOffice = B(k.VergiDairesi), TaxOfficeCode = B(k.VergiDairesiKodu),
        EInvoiceUser = k.EFaturaKullanicisi, EInvoiceProfile = k.EFaturaSenaryosu, EInvoicePostLabel = B(k.EFaturaPostaKutusu),
        EArchiveEmail = B(k.EArsivEPosta), SpecialCode1 = B(k.OzelKod1), SpecialCode5 = B(k.OzelKod5),
        AuthCode = B(k.YetkiKodu), PaymentPlanCode = B(k.OdemePlaniKodu),
        RiskLimit = k.RiskLimiti, Address2 = B(k.Adres2), District = B(k.Semt), PostalCode = B(k.PostaKodu), CountryCode = B(k.UlkeKodu),
        Phone2 = B(k.Telefon2), CellPhone = B(k.CepTelefonu), Fax = B(k.Faks), WebAddress = B(k.WebAdresi), Contact = B(k.IlgiliKisi),
        Status = k.Pasif ? 1 : 0,
        PurchaseBrowse = k.KullanimYeri?.Alis, SalesBrowse = k.KullanimYeri?.Satis, ImportBrowse = k.KullanimYeri?.Ithalat,
        ExportBrowse = k.KullanimYeri?.Ihracat, FinanceBrowse = k.KullanimYeri?.Finans,
    };

    /// <summary>Bos/bos-benzeri alanlar null — Logo'da "deger yok" semantigi.</summary>
    private static string? B(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    public static object Muhasebe(LogoMuhasebeHesabi h) => new
    {
        Code = h.Kod, Name = h.Ad,
    };

    public static object CariFis(LogoCariFis f) => new
    {
        Number = string.IsNullOrWhiteSpace(f.Numara) ? "~" : f.Numara!.Trim(),
        DocumentNumber = f.BelgeNo, Date = f.Tarih, Type = f.Tur, Description = f.Aciklama,
        Lines = f.Satirlar.Select((s, i) => new
        {
            LineNumber = i + 1, ArpCode = s.CariKod, Debit = s.Borc, Credit = s.Alacak, Description = s.Aciklama,
        }).ToArray(),
    };
}
