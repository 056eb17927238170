namespace Erp.Licensing.Client;

/// <summary>Açık anahtar kaydı (kid + PEM).</summary>
public sealed class ObtaZaPublicKey
{
    public string Kid { get; set; } = "";
    public string Pem { get; set; } = "";
}
