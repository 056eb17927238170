using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Erp.Logo;

/// <summary>Yazma defterinin anahtarlarını ve içerik özetlerini üretir.</summary>
public static class LogoYazmaAnahtari
{
    /// <summary>Alanların, ada göre sıralanmış JSON biçiminin SHA-256 özeti.</summary>
    public static string PayloadHash(IReadOnlyDictionary<string, object?> alanlar)
    {
        ArgumentNullException.ThrowIfNull(alanlar);
        // Ordinal sorting makes the JSON, and so the hash, independent of dictionary insertion
        // order and of the current culture.
        var sirali = new SortedDictionary<string, object?>(StringComparer.Ordinal);
        foreach (var alan in alanlar)
            sirali[alan.Key] = alan.Value;
        // The same field values always give the same hash; any change to a value or a key name
        // changes it.
        return Sha256Hex(JsonSerializer.Serialize(sirali, Secenek));
    }

    /// <summary>Yöntem, firma ve parametre gövdesinin SHA-256 özeti.</summary>
    public static string GovdeHash(string metod, int firma, object? prm) =>
        Sha256Hex(metod + "|" + firma.ToString(CultureInfo.InvariantCulture) + "|" + JsonSerializer.Serialize(prm, Secenek));

    /// <summary>Kaynak, kaynak anahtarı, varlık ve içerik özetinden yazma anahtarı.</summary>
    public static string Uret(string kaynak, string kaynakAnahtari, string varlik, string payloadHash) =>
        Sha256Hex($"{kaynak}|{kaynakAnahtari}|{varlik}|{payloadHash}");

    /// <summary>
    /// Output is uppercase hexadecimal, 64 characters for the 32-byte digest.
    /// </summary>
    private static string Sha256Hex(string s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    /// <summary>
    /// Relaxed escaping writes non-ASCII text such as Turkish letters as is, so hashes depend on
    /// the literal characters rather than on escape sequences.
    /// </summary>
    private static readonly JsonSerializerOptions Secenek = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
