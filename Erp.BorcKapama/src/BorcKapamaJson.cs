using System.Text.Json;
using System.Text.Json.Serialization;

namespace Erp.BorcKapama;

/// <summary>
/// Shared serializer options keep every JSON written by the tool in one camelCase shape.
/// </summary>
public static class BorcKapamaJson
{
    /// <summary>
    /// Web varsayılanları (camelCase), enum'lar metin olarak, WriteIndented=false.
    /// </summary>
    public static readonly JsonSerializerOptions Secenek = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = false,
    };
}
