using System.Globalization;

namespace Erp.Logo;

/// <summary>Logo'ya yazilabilen stok kart turleri (<c>CARDTYPE</c>).</summary>
public static class LogoStokTuru
{
    public const int TicariMal = 1;
    public const int Hammadde = 10;
    public const int YariMamul = 11;
    public const int Mamul = 12;

    /// <summary>Tur desteklenen kart turlerinden biri mi.</summary>
    public static bool Gecerli(int tur) => tur is TicariMal or Hammadde or YariMamul or Mamul;
}

/// <summary>Stok takip turu: <c>0</c> takipsiz, <c>1</c> lot, <c>2</c> seri.</summary>
public static class LogoTakipTuru
{
    public static bool Gecerli(int tur) => tur is >= 0 and <= 2;
}

/// <summary>Logo'nun kabul ettigi KDV oranlari.</summary>
public static class LogoKdv
{
    public static readonly IReadOnlyList<decimal> Oranlar = [0m, 1m, 10m, 20m];

    /// <summary>Oran kabul edilen oranlardan biri mi; <c>null</c> gecersizdir.</summary>
    public static bool Gecerli(decimal? oran) => oran is { } o && Oranlar.Contains(o);
}

/// <summary>Stok barkodu denetimi.</summary>
public static class LogoBarkod
{
    /// <summary>Logo barkod alani en fazla 51 karakter.</summary>
    public const int AzamiUzunluk = 51;

    /// <summary>
    /// Barkodun gerekcesi; tamamsa <c>null</c>. Yalniz rakamdan olusan 8 ve 13 haneli
    /// barkodlarda EAN kontrol hanesi de denetlenir.
    /// </summary>
    public static string? Denetle(string? barkod)
    {
        if (string.IsNullOrWhiteSpace(barkod))
            return "Barkod boş.";
        if (barkod.Length > AzamiUzunluk)
            return $"Barkod en fazla {AzamiUzunluk} karakter ({barkod.Length}).";
        if (barkod.Any(char.IsWhiteSpace))
            return "Barkod boşluk içeremez.";
        if (barkod.Length is 8 or 13 && barkod.All(char.IsAsciiDigit))
        {
            // EAN: sagdan sola, kontrol hanesi haric haneler 3 ve 1 ile agirliklanir.
            int toplam = 0;
            for (int i = barkod.Length - 2, k = 3; i >= 0; i--, k = 4 - k)
                toplam += (barkod[i] - '0') * k;
            int beklenen = (10 - toplam % 10) % 10;
            if (barkod[^1] - '0' != beklenen)
                return "EAN kontrol hanesi hatalı (beklenen: " + beklenen.ToString(CultureInfo.InvariantCulture) + ").";
        }
        return null;
    }
}
