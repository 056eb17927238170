namespace Erp.Onay.Istemci;

public sealed class ErpOnayAyarlari
{
    public string? TabanAdres { get; set; }

    public string Urun { get; set; } = "";

    public string UrunSirri { get; set; } = "";
    public string WebhookSirri { get; set; } = "";

    /// <summary>Webhook imzası için zaman farkı toleransı (dk). 0 veya negatifse 10 dk varsayılır.</summary>
    public int ImzaToleransDk { get; set; } = 10;
}
