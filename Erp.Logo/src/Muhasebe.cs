using System.Data.Common;

namespace Erp.Logo;

/// <summary>
/// Muhasebe fişi türleri.
/// </summary>
public static class LogoMuhasebeFisTuru
{
    public const int Acilis = 1;
    public const int Tahsil = 2;
    public const int Tediye = 3;
    public const int Mahsup = 4;
    public const int Ozel = 5;
    public const int KurFarki = 6;
    /// <summary>Kapanış fişi.</summary>
    public const int Kapanis = 7;

    /// <summary>Gelen fiş türü kodunu (1–7) bu sınıftaki türe çevirir.</summary>
    public static int IsciTuru(int trcode) => trcode switch
    {
        1 => Acilis,
        2 => Tahsil,
        3 => Tediye,
        4 => Mahsup,
        5 => Ozel,
        6 => KurFarki,
        7 => Kapanis,
        _ => throw new ArgumentOutOfRangeException(nameof(trcode), trcode, "Logo muhasebe fiş türü 1–7 olmalı."),
    };

    /// <summary>
    /// The range matches the codes IsciTuru accepts, so a true result means that method will not
    /// throw.
    /// </summary>
    public static bool Gecerli(int trcode) => trcode is >= 1 and <= 7;
}

/// <summary>
/// Hesap planındaki bir muhasebe hesabının kodu ve adı.
/// </summary>
public sealed record LogoMuhasebeHesabi(string Kod, string Ad);

public sealed record LogoCariFisSatiri(string CariKod, decimal Borc, decimal Alacak, string? Aciklama);

public sealed record LogoCariFis(string? Numara, string? BelgeNo, DateOnly Tarih, int Tur, string? Aciklama, IReadOnlyList<LogoCariFisSatiri> Satirlar)
{
    public const int VeriTuru = 31;
}
