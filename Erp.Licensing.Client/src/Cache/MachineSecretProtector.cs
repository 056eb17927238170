/*
 * Encrypts and decrypts byte arrays so that they can only be read back on the same machine. On
 * Windows both directions go through ProtectedData with LocalMachine scope and the shared Entropy.
 * On other platforms a 32-byte key is derived with HKDF-SHA256 from the machine material, and
 * AES-GCM is used. Protect and Unprotect must therefore run on the same platform with the same
 * material.
 */
using System.Security.Cryptography;
using System.Text;

namespace Erp.Licensing.Client.Cache;

/// <summary>
/// Windows'ta <c>ProtectedData</c> (makine kapsamı) kullanılır. Diğer platformlarda anahtar
/// makine malzemesinden HKDF ile türetilir; AES-GCM, rastgele nonce, değiştirmeye karşı
/// sağlamasıyla (<c>CryptographicException</c>).
/// </summary>
public sealed class MachineSecretProtector : ISecretProtector
{
    /// <summary>
    /// Entropy is used twice: as ProtectedData entropy on Windows and as the HKDF salt elsewhere.
    /// Changing it makes every previously protected blob unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ObtaZa.LisansOnbellegi.v1");
    private const int NonceLen = 12;
    private const int TagLen = 16;
    private readonly string _makineMalzemesi;

    public MachineSecretProtector(string? machineMaterial = null)
    {
        // Default material is the machine name and the fingerprint value joined by "|". A change
        // in either one changes the key, so earlier output then fails with CryptographicException.
        _makineMalzemesi = machineMaterial ?? Environment.MachineName + "|" + Fingerprint.Current.Value;
    }

    public byte[] Protect(byte[] plain)
    {
        ArgumentNullException.ThrowIfNull(plain);
        if (OperatingSystem.IsWindows())
        {
            return ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);
        }

        // Each call gets a fresh 12-byte nonce, so protecting the same input twice gives different
        // output. The nonce is stored in the result because Unprotect needs it.
        var nonce = RandomNumberGenerator.GetBytes(NonceLen);
        var sifreli = new byte[plain.Length];
        var etiket = new byte[TagLen];
        using (var gcm = new AesGcm(Anahtar(), TagLen))
        {
            gcm.Encrypt(nonce, plain, sifreli, etiket);
        }

        // The layout is nonce (12) | tag (16) | ciphertext, so a 100-byte input yields 128 bytes.
        // Unprotect slices at the same offsets.
        var cikti = new byte[NonceLen + TagLen + sifreli.Length];
        nonce.CopyTo(cikti, 0);
        etiket.CopyTo(cikti, NonceLen);
        sifreli.CopyTo(cikti, NonceLen + TagLen);
        return cikti;
    }

    public byte[] Unprotect(byte[] protectedBytes)
    {
        ArgumentNullException.ThrowIfNull(protectedBytes);
        if (OperatingSystem.IsWindows())
        {
            return ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);
        }

        // Anything under 28 bytes cannot hold a nonce and a tag. Exactly 28 bytes decrypts to an
        // empty array if the tag verifies.
        if (protectedBytes.Length < NonceLen + TagLen)
        {
            throw new CryptographicException("Korunmuş önbellek içeriği eksik.");
        }

        var nonce = protectedBytes.AsSpan(0, NonceLen);
        var etiket = protectedBytes.AsSpan(NonceLen, TagLen);
        var sifreli = protectedBytes.AsSpan(NonceLen + TagLen);
        var duz = new byte[sifreli.Length];
        using var gcm = new AesGcm(Anahtar(), TagLen);
        // Decrypt throws CryptographicException on a tag mismatch, for example when the bytes were
        // altered or the key differs.
        gcm.Decrypt(nonce, sifreli, etiket, duz);
        return duz;
    }

    /// <summary>
    /// The key is re-derived on every call rather than cached, and it is the same for the same
    /// material.
    /// </summary>
    private byte[] Anahtar()
    {
        return HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            Encoding.UTF8.GetBytes(_makineMalzemesi),
            32,
            salt: Entropy,
            info: Encoding.UTF8.GetBytes("obtaza-cache"));
    }
}
