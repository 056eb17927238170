/*
 * Hashes passwords with PBKDF2-HMAC-SHA256 into a four-field string joined by '$'. Dogrula reads
 * the iteration count and salt from that string, so hashes made with any count still verify.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace Calsalor.Blazor.Auth;

/// <summary>
/// Varsayılan parola özetleyici: PBKDF2 (HMAC-SHA256), rastgele 16 baytlık tuz.
/// Özet biçimi <c>PBKDF2-SHA256$tekrar$tuz$özet</c> (Base64). Daha az tekrarla üretilmiş özet
/// doğru parolada <see cref="CalsalorParolaDogrulama.GecerliYenidenOzetle"/> döner.
/// </summary>
public sealed class CalsalorVarsayilanParolaOzetleyici(int tekrar = CalsalorVarsayilanParolaOzetleyici.VarsayilanTekrar) : ICalsalorParolaOzetleyici
{
    /// <summary>Yeni özetlerin PBKDF2 tekrar sayısı.</summary>
    public const int VarsayilanTekrar = 100_000;

    private const string Algoritma = "PBKDF2-SHA256";

    /// <summary>Paylaşılan örnek.</summary>
    public static readonly CalsalorVarsayilanParolaOzetleyici Ornek = new();

    public string Ozetle(string parola)
    {
        // A fresh salt on each call gives the same password a different string each time.
        byte[] tuz = RandomNumberGenerator.GetBytes(16);
        byte[] ozet = Rfc2898DeriveBytes.Pbkdf2(parola, tuz, tekrar, HashAlgorithmName.SHA256, 32);
        return $"{Algoritma}${tekrar.ToString(CultureInfo.InvariantCulture)}${Convert.ToBase64String(tuz)}${Convert.ToBase64String(ozet)}";
    }

    public CalsalorParolaDogrulama Dogrula(string ozet, string parola)
    {
        string[] p = (ozet ?? string.Empty).Split('$');
        // NumberStyles.None rejects signs and spaces; a count of zero or less is also treated as
        // wrong.
        if (p.Length != 4 || p[0] != Algoritma || !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out int n) || n <= 0)
            return CalsalorParolaDogrulama.Hatali;
        byte[] tuz, beklenen;
        // Malformed Base64 gives Hatali instead of throwing.
        try { tuz = Convert.FromBase64String(p[2]); beklenen = Convert.FromBase64String(p[3]); }
        catch (FormatException) { return CalsalorParolaDogrulama.Hatali; }
        // The output length follows the stored hash, so stored hashes of any length are compared
        // byte for byte.
        byte[] hesap = Rfc2898DeriveBytes.Pbkdf2(parola ?? string.Empty, tuz, n, HashAlgorithmName.SHA256, beklenen.Length);
        if (!CryptographicOperations.FixedTimeEquals(hesap, beklenen)) return CalsalorParolaDogrulama.Hatali;
        // A hash stored with 10000 iterations while tekrar is 100000 returns GecerliYenidenOzetle;
        // a higher stored count returns Gecerli.
        return n < tekrar ? CalsalorParolaDogrulama.GecerliYenidenOzetle : CalsalorParolaDogrulama.Gecerli;
    }
}
