/*
 * Holds the LOBJECTS application code setting, which starts as the constant default until a caller
 * assigns another.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Erp.Logo.Lobjects;

/// <summary>LOBJECTS ayarları.</summary>
public sealed class LobjectsSecenekleri
{
    /// <summary>Varsayılan LOBJECTS uygulama kodu.</summary>
    public const string VarsayilanUygulamaKodu = "erp";

    public string UygulamaKodu { get; set; } = VarsayilanUygulamaKodu;
}
