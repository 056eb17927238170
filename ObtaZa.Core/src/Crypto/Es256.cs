using System.Buffers.Text;
using System.Security.Cryptography;

namespace ObtaZa.Core.Crypto;

/// <summary>
/// ES256 (ECDSA P-256 + SHA-256) imza: anahtarlar PEM, imza ham 64 bayt (r||s) base64url.
/// </summary>
public static class Es256
{
    private const string P256Oid = "1.2.840.10045.3.1.7";

    /// <summary>PEM özel anahtarla baytları imzalar.</summary>
    public static string Sign(string privateKeyPem, byte[] data)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem);
        // ImportFromPem accepts keys on any curve. Without this check another curve would sign
        // with a different hash size and signature length.
        if (ecdsa.ExportParameters(false).Curve.Oid.Value != P256Oid)
            throw new ArgumentException("P-256 key required.", nameof(privateKeyPem));
        return Base64Url.EncodeToString(
            ecdsa.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    /// <summary>PEM açık anahtarla imzayı doğrular; bozuk anahtar/imza da <c>false</c> döner.</summary>
    public static bool Verify(string publicKeyPem, byte[] data, string signature)
    {
        // Empty key or signature returns false before any parsing, so no exception is thrown.
        if (string.IsNullOrEmpty(publicKeyPem) || string.IsNullOrEmpty(signature)) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            if (ecdsa.ExportParameters(false).Curve.Oid.Value != P256Oid) return false;
            var sig = Base64Url.DecodeFromChars(signature.AsSpan());
            // For P-256 the fixed-field format is 32 bytes of r followed by 32 bytes of s. A
            // DER-encoded or truncated signature is rejected here.
            return sig.Length == 64
                   && ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            return false;
        }
    }
}
