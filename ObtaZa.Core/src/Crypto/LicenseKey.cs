using System.Security.Cryptography;
using System.Text;

namespace ObtaZa.Core.Crypto;

/// <summary>
/// Lisans anahtarı: ERPL öneki + 16 karakter (32 karakterlik alfabe).
/// Normalize: büyük harf, ayraçlar atılır. DB sadece HMAC-SHA256(pepper, normalizeKey) saklar.
/// </summary>
public static class LicenseKey
{
    public const string Prefix = "ERPL";
    /// <summary>
    /// Thirty-two symbols give 5 bits each, so the 16-character body carries 80 random bits.
    /// </summary>
    public const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // Karışan karakterler yok: 0/O/I/1
    private const int BodyLength = 16;
    public const string TrialLast4 = "DENE";

    /// <summary>
    /// GetItems picks uniformly from the alphabet with a cryptographic generator.
    /// </summary>
    public static string Generate() => Format(
        new string([.. RandomNumberGenerator.GetItems(Alphabet.AsSpan(), BodyLength)]));

    public static bool TryNormalize(string input, out string normalized)
    {
        normalized = "";
        if (string.IsNullOrWhiteSpace(input)) return false;
        var key = new StringBuilder(BodyLength + Prefix.Length);
        // Dashes and whitespace are dropped anywhere, so "erpl abcd-efgh..." and "ERPLABCDEFGH..."
        // normalize to the same key.
        foreach (var ch in input)
            if (ch is not ('-' or ' ' or '\n' or '\r' or '\t'))
                key.Append(char.ToUpperInvariant(ch));
        var canonical = key.ToString();
        // After stripping, exactly 20 characters are required: the 4-character prefix plus the
        // 16-character body.
        if (canonical.Length != Prefix.Length + BodyLength || !canonical.StartsWith(Prefix, StringComparison.Ordinal))
            return false;
        // Önek sonrasındaki gövde yalnız alfabe karakterlerinden oluşmalı.
        var rawBody = canonical.AsSpan(Prefix.Length);
        foreach (var c in rawBody)
            if (Alphabet.IndexOf(c) < 0)
                return false;
        // Normalized form is always the dashed layout, so the value passed to Hash is stable
        // regardless of how the user typed it.
        normalized = Format(rawBody.ToString());
        return true;
    }

    /// <summary>
    /// ASCII is sufficient because a normalized key contains only prefix, alphabet and dash
    /// characters.
    /// </summary>
    public static string Hash(ReadOnlySpan<byte> pepper, string normalizedKey) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(pepper, Encoding.ASCII.GetBytes(normalizedKey)));

    /// <summary>
    /// Ücretsiz deneme kodu = HMAC(pepper, "TRIAL:productId:fingerprint") — fingerprint kırpılıp büyük
    /// harfe çevrilir. Aynı makine her zaman aynı hash'i alır.
    /// </summary>
    public static string TrialHash(ReadOnlySpan<byte> pepper, int productId, string fingerprint) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(pepper,
            Encoding.UTF8.GetBytes($"TRIAL:{productId}:{fingerprint.Trim().ToUpperInvariant()}")));

    /// <summary>
    /// Takes the last four body characters; on a normalized key this never includes a dash.
    /// </summary>
    public static string Last4(string normalizedKey) => normalizedKey[^4..];

    private static string Format(string body) =>
        $"{Prefix}-{body[..4]}-{body[4..8]}-{body[8..12]}-{body[12..16]}";
}
