namespace Erp.Logo.Lobjects;

/// <summary>
/// Muhasebe fişini worker'ın <c>lobjects.gl_voucher.upsert</c> gövdesindeki fiş biçimine çevirir.
/// </summary>
public static class LobjectsMuhasebeGovde
{
    /// <summary>
    /// Numara boşsa <c>~</c> gönderilir; tür, Logo fiş türü kodundan worker'ın türüne çevrilir.
    /// </summary>
    public static object Fis(LogoMuhasebeFisi f) => new
    {
        Number = string.IsNullOrWhiteSpace(f.Numara) ? "~" : f.Numara.Trim(),
        DocumentNumber = B(f.BelgeNo),
        Date = f.Tarih,
        Type = LogoMuhasebeFisTuru.IsciTuru(f.Tur),
        Description = B(f.Aciklama),
        Lines = f.Satirlar.Select((s, i) => new
        {
            LineNumber = i + 1,
            AccountCode = s.HesapKodu.Trim(),
            CostCenterCode = B(s.MasrafMerkeziKodu),
            ProjectCode = B(s.ProjeKodu),
            Debit = s.Borc,
            Credit = s.Alacak,
            Description = B(s.Aciklama),
        }).ToArray(),
    };

    private static string? B(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
