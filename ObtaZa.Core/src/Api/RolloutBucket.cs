using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ObtaZa.Core.Api;

/// <summary>
/// Yayına açma kovası — cihaza sabit bir sayı atar.
/// </summary>
public static class RolloutBucket
{
    public const int KovaSayisi = 100;

    /// <summary>
    /// Parmak izi null/boş/boşluk ise son kovayı döndürür.
    /// </summary>
    public static int Compute(string? fingerprint)
    {
        // Whitespace around the fingerprint is ignored, so " abc" and "abc" land in the same
        // bucket.
        var fp = (fingerprint ?? string.Empty).Trim();
        if (fp.Length == 0)
        {
            return KovaSayisi - 1;
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(fp));
        // The first 8 hash bytes are read as a big-endian unsigned number, giving a stable bucket
        // in 0..99 across platforms.
        return (int)(BinaryPrimitives.ReadUInt64BigEndian(hash) % KovaSayisi);
    }
}
