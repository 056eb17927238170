using System.Text.Json.Serialization;

namespace ObtaZa.Core.Crypto;

/// <summary>RFC 7517 JSON Web Key — P-256 (EC) açık anahtar (kid taşır).</summary>
public sealed record Jwk(
    [property: JsonPropertyName("kty")] string Kty,
    [property: JsonPropertyName("crv")] string Crv,
    [property: JsonPropertyName("kid")] string Kid,
    [property: JsonPropertyName("alg")] string Alg,
    [property: JsonPropertyName("use")] string Use,
    [property: JsonPropertyName("x")] string X,
    [property: JsonPropertyName("y")] string Y);
