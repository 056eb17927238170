namespace Erp.Onay.Istemci;

public sealed class ErpOnayAyarlari
{
    /// <summary>Onay'ın nerede verileceği; LogoSurec seçili değilse onay uygulama içindedir.</summary>
    public OnayModu Mod { get; set; } = OnayModu.UygulamaIci;

    public string? TabanAdres { get; set; }

    public string Urun { get; set; } = "";

    public string UrunSirri { get; set; } = "";
    public string WebhookSirri { get; set; } = "";

    /// <summary>Webhook imzası için zaman farkı toleransı (dk). 0 veya negatifse 10 dk varsayılır.</summary>
    public int ImzaToleransDk { get; set; } = 10;

    /// <summary>Adres, ürün ve ürün sırrı tanımlıysa LogoSurec'e bağlanılabilir.</summary>
    public bool LogoSurecHazir => !string.IsNullOrWhiteSpace(TabanAdres)
        && !string.IsNullOrWhiteSpace(Urun) && !string.IsNullOrWhiteSpace(UrunSirri);
}
