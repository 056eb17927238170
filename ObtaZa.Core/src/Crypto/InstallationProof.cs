using System.Buffers.Text;
using System.Security.Cryptography;
using ObtaZa.Core.Api;

namespace ObtaZa.Core.Crypto;

/// <summary>
/// Kurulum enrollment kanıtı: makine kendi P-256 özel anahtarıyla enrollment isteğini imzalar,
/// public'i (SPKI DER base64) ve imzayı istekle gönderir (ER-15).
/// </summary>
public static class InstallationProof
{
    /// <summary>İstek imzalanmadan ÖNCE Signature="" yapılıp kanonikleştirilir, imzalanır.</summary>
    public static string Sign(InstallationEnrollmentRequest request, ECDsa privateKey)
    {
        // ExportParameters(false) reads only the public part, which is enough to check the curve
        // without exposing the private scalar.
        var p = privateKey.ExportParameters(false);
        if (p.Curve.Oid.Value != "1.2.840.10045.3.1.7")
            throw new ArgumentException("P-256 key required.", nameof(privateKey));
        // The signature field is blanked before canonical serialization, so signer and verifier
        // hash the same bytes whatever the request carried in Signature.
        var bytes = Canonical.Bytes(Canonical.Serialize(request with { Signature = "" }));
        // Fixed-field P1363 format gives exactly 64 bytes for P-256, which Verify requires; DER
        // output would vary in length and fail.
        var sig = privateKey.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return Base64Url.EncodeToString(sig);
    }

    /// <summary>SubjectPublicKeyInfo + P-256 + tam ham 64 bayt imza zorlanır.</summary>
    public static bool Verify(InstallationEnrollmentRequest request)
    {
        if (request.PublicKey is not { Length: > 0 and <= 256 })
            return false;
        // 64 raw bytes encode to exactly 86 unpadded base64url characters, so any other length is
        // rejected before decoding.
        if (request.Signature is not { Length: 86 })
            return false;
        try
        {
            var der = Convert.FromBase64String(request.PublicKey);
            using var ecdsa = ECDsa.Create();
            // Yalnız tam SPKI kabul edilir; fazladan bayt = geçersiz.
            ecdsa.ImportSubjectPublicKeyInfo(der, out var bytesRead);
            // Trailing bytes after a valid SPKI would otherwise be ignored, letting two different
            // strings carry one key.
            if (bytesRead != der.Length)
                return false;
            var pub = ecdsa.ExportParameters(false);
            if (pub.Curve.Oid.Value != "1.2.840.10045.3.1.7")
                return false;
            // DER'le aynı base64 rebind?
            if (Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()) != request.PublicKey)
                return false;
            var sig = Base64Url.DecodeFromChars(request.Signature.AsSpan());
            return sig.Length == 64
                   && ecdsa.VerifyData(Canonical.Bytes(Canonical.Serialize(request with { Signature = "" })),
                       sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            // Malformed base64, bad DER or a wrong curve all map to false instead of throwing to
            // the caller.
            return false;
        }
    }
}
