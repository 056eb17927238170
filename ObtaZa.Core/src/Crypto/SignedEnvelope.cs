using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObtaZa.Core.Crypto;

/// <summary>
/// Lisans zarfı. <c>Payload</c> şeffaf taşıma için düz string'tir; anlamı tüketici tarafından JSON
/// olarak decode edilir. <c>Sig</c>, <c>Payload</c> baytları üzerine ES256 imzasıdır.
/// <c>Kid</c> doğrulayıcının açık anahtarı seçmesi için taşınır, imzaya dahil değildir.
/// </summary>
public sealed record SignedEnvelope(
    [property: JsonPropertyName("payload")] string Payload,
    [property: JsonPropertyName("sig")] string Sig,
    [property: JsonPropertyName("kid")] string Kid);

public sealed class EnvelopeVerificationException(string message) : Exception(message);

public static class EnvelopeCrypto
{
    public static SignedEnvelope Sign<T>(T payload, string kid, string privateKeyPem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(kid);
        // The exact serialized string is stored as Payload, so verification checks the same bytes
        // that were signed without re-serializing.
        var json = Canonical.Serialize(payload);
        var sig = Es256.Sign(privateKeyPem, Canonical.Bytes(json));
        return new SignedEnvelope(json, sig, kid);
    }

    /// <summary>
    /// Zarfı public key'le doğrula ve <c>T</c> olarak decode et.
    /// <exception cref="EnvelopeVerificationException"> imza, kid bilinip bilinmediği veya JSON
    /// şemasında hata olduğunda fırlatılır.</exception>
    /// </summary>
    public static T VerifyAndRead<T>(SignedEnvelope envelope, Func<string, string?> publicKeyByKid)
    {
        // Signature and kid are checked before any payload parsing, so unverified JSON is never
        // deserialized.
        if (!Verify(envelope, publicKeyByKid))
            throw new EnvelopeVerificationException("Zarf imzası geçersiz veya anahtar (kid) bilinmiyor.");
        try
        {
            return Canonical.Deserialize<T>(envelope.Payload)
                ?? throw new EnvelopeVerificationException("Payload boş.");
        }
        catch (JsonException ex)
        {
            // JSON errors are rewrapped so callers handle a single exception type for every
            // rejection.
            throw new EnvelopeVerificationException("Payload çözülemedi: " + ex.Message);
        }
    }

    public static bool Verify(SignedEnvelope envelope, Func<string, string?> publicKeyByKid)
    {
        // Null envelope, empty payload or empty kid fail without calling the key lookup.
        if (envelope is null || string.IsNullOrEmpty(envelope.Payload) || string.IsNullOrEmpty(envelope.Kid))
            return false;
        var pub = publicKeyByKid(envelope.Kid);
        // A kid the lookup returns null for counts as a failed verification, not an error.
        return pub is not null && Es256.Verify(pub, Canonical.Bytes(envelope.Payload), envelope.Sig);
    }
}
