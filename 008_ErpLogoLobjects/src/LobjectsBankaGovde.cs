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
        numara = string.IsNullOrWhiteSpace(f.Numara) ? "~" : f.Numara.Trim(),
        tarih = f.Tarih,
        bankaHesapKodu = f.BankaHesapKodu.Trim(),
        aciklama = LogoBankaKurallari.Kirp(f.Aciklama, 50),
        tur = f.Tur,
        satirlar = f.Satirlar.Select(s => new
        {
            cariKodu = s.CariKodu.Trim(),
            tutar = s.Tutar,
            aciklama = LogoBankaKurallari.Kirp(s.Aciklama, 200),
            iban = LogoBankaKurallari.Kirp(s.Iban, 50),
            valor = s.Valor,
            belgeNo = LogoBankaKurallari.Kirp(s.BelgeNo, 32),
        }).ToArray(),
    };

    /// <summary>
    /// Banka fişi anahtar gövdesi: numara (boşsa <c>null</c>), <paramref name="logicalRef"/> ve tür
    /// (varsayılan <c>4</c>).
    /// </summary>
    public static object Anahtar(string? numara, int? logicalRef = null, int tur = 4) =>
        new { numara = string.IsNullOrWhiteSpace(numara) ? null : numara.Trim(), logicalRef, tur };
}
