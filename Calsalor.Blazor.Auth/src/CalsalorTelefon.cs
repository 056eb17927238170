namespace Calsalor.Blazor.Auth;

/// <summary>Telefon numarası yardımcıları.</summary>
public static class CalsalorTelefon
{
    /// <summary>
    /// Numarayı ülke koduyla yalnız rakamlara indirger: "0532 123 45 67" ve "+90 532 123 45 67"
    /// ikisi de "905321234567" olur. Boş ya da rakamsız girdi boş metin döner.
    /// </summary>
    public static string Normallestir(string? telefon)
    {
        string r = new((telefon ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        if (r.StartsWith("00", StringComparison.Ordinal)) r = r[2..];
        else if (r.Length == 11 && r[0] == '0') r = "90" + r[1..];
        else if (r.Length == 10 && r[0] == '5') r = "90" + r;
        return r;
    }
}
