/*
 * Holds the error keys that the auth pages pass around in place of message text, each with its own
 * identifier as its value. The reset page passes JetonGecersiz straight to CalsalorKimlikMesaj,
 * and the other pages forward their h query value there.
 */
namespace Calsalor.Blazor.Auth;

/// <summary>
/// Sayfada gösterilen hata anahtarları. Anahtar olarak taşınır, ileti çeviriden gelir
/// (<see cref="CalsalorKimlikMetinleri.Al"/>).
/// </summary>
public static class CalsalorKimlikHata
{
    /// <summary>
    /// nameof makes each value equal its identifier, so GecersizBilgi is the string
    /// "GecersizBilgi". Renaming a constant therefore also changes the key that translations and
    /// any h query value must match.
    /// </summary>
    public const string GecersizBilgi = nameof(GecersizBilgi);
    public const string Kilitli = nameof(Kilitli);
    public const string Pasif = nameof(Pasif);
    public const string MevcutParolaYanlis = nameof(MevcutParolaYanlis);
    public const string ParolalarUyusmuyor = nameof(ParolalarUyusmuyor);
    public const string ParolaKisa = nameof(ParolaKisa);
    public const string ParolaBuyukHarf = nameof(ParolaBuyukHarf);
    public const string ParolaKucukHarf = nameof(ParolaKucukHarf);
    public const string ParolaRakam = nameof(ParolaRakam);
    public const string ParolaOzel = nameof(ParolaOzel);
    public const string ParolaAyni = nameof(ParolaAyni);
    public const string JetonGecersiz = nameof(JetonGecersiz);
    public const string KullaniciYok = nameof(KullaniciYok);
    public const string KullaniciVar = nameof(KullaniciVar);
    public const string SonYonetici = nameof(SonYonetici);
    public const string DemoHesabi = nameof(DemoHesabi);
    public const string SureDoldu = nameof(SureDoldu);
    public const string KodHatali = nameof(KodHatali);
}
