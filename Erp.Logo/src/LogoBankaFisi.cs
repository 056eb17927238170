namespace Erp.Logo;

/// <summary>Banka fişinin tek satırı.</summary>
public sealed record LogoBankaFisSatiri(
    string CariKodu,
    decimal Tutar,
    string? Aciklama = null,
    string? Iban = null,
    DateOnly? Valor = null,
    string? BelgeNo = null);

/// <summary>Banka fişi; tür 4 = Gönderilen Havale/EFT.</summary>
public sealed record LogoBankaFisi(
    string? Numara,
    DateOnly Tarih,
    string BankaHesapKodu,
    IReadOnlyList<LogoBankaFisSatiri> Satirlar,
    string? Aciklama = null,
    int Tur = LogoBankaFisTuru.GonderilenHavale)
{
    /// <summary>Satır tutarlarının toplamı.</summary>
    public decimal Toplam => Satirlar.Sum(s => s.Tutar);
}
