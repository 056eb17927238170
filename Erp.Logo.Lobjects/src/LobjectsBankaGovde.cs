namespace Erp.Logo.Lobjects;

/// <summary>
/// Banka fişi için lobjects istek gövdeleri.
/// </summary>
public static class LobjectsBankaGovde
{
    /// <summary>
    /// Banka fişi ekleme gövdesi. Numara boşsa <c>~</c> gönderilir; fiş açıklaması <c>50</c>,
    /// satır açıklaması <c>200</c>, satır IBAN'ı <c>50</c>, satır belge no <c>32</c> karaktere kırpılır.
    /// </summary>
    public static object Fis(LogoBankaFisi f) => new
    {
        Number = string.IsNullOrWhiteSpace(f.Numara) ? "~" : f.Numara.Trim(),
        Date = f.Tarih,
        BankAccountCode = f.BankaHesapKodu.Trim(),
        Description = LogoBankaKurallari.Kirp(f.Aciklama, LogoBankaKurallari.AciklamaAzami) ?? "",
        TrCode = f.Tur,
        Lines = f.Satirlar.Select(s => new
        {
            ArpCode = s.CariKodu.Trim(),
            Amount = s.Tutar,
            Description = LogoBankaKurallari.Kirp(s.Aciklama, LogoBankaKurallari.SatirAciklamaAzami),
            Iban = LogoBankaKurallari.Kirp(s.Iban, LogoBankaKurallari.IbanAzami),
            DueDate = s.Valor,
            DocumentNumber = LogoBankaKurallari.Kirp(s.BelgeNo, LogoBankaKurallari.BelgeNoAzami),
        }).ToArray(),
    };

    /// <summary>
    /// Banka fişi anahtar gövdesi: numara (boşsa <c>null</c>), <paramref name="logicalRef"/> ve tür
    /// (varsayılan <c>4</c>).
    /// </summary>
    public static object Anahtar(string? numara, int? logicalRef = null, int tur = LogoBankaFisTuru.GonderilenHavale) =>
        new { Number = string.IsNullOrWhiteSpace(numara) ? null : numara.Trim(), LogicalRef = logicalRef, TrCode = tur };
}
