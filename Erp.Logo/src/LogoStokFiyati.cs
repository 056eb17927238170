namespace Erp.Logo;

/// <summary>
/// Bir stok karti icin kart uzeri satis veya alis fiyatini temsil eder.
/// LOGO bu fiyati <c>LG_XXX_PRCLIST</c> tablosuna yazar.
/// </summary>
/// <remarks>
/// <see cref="KdvDahil"/> bayragi, Tutar'in KDV haric mi yoksa dahil mi gonderildigini
/// gosterir.
/// </remarks>
/// <param name="Tutar">Girilen fiyat (KDV haric/dahil durumuna gore, Logo'ya yazilan ham deger).</param>
/// <param name="DovizTuru">
/// Fiyatın para birimi. <c>null</c> ise ana firma para birimi kullanilir.
/// <c>0</c> ana para birimi, diger degerler LOGO doviz koduna karsilik gelir.
/// </param>
/// <param name="KdvDahil">Fiyat KDV dahil ise <c>true</c>, KDV haric ise <c>false</c>.</param>
/// <param name="BirimKodu">
/// Fiyatın birimi. <c>null</c> ise stok kartin ana birimi kullanilir; "AD" / "KG" gibi
/// birim kodu da verilebilir.
/// </param>
public sealed record LogoStokFiyati(
    decimal Tutar,
    int? DovizTuru = null,
    bool KdvDahil = false,
    string? BirimKodu = null);
