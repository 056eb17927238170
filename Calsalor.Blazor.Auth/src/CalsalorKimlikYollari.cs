namespace Calsalor.Blazor.Auth;

/// <summary>
/// Paylaşılan kimlik sayfalarının yolları.
/// </summary>
public static class CalsalorKimlikYollari
{
    /// <summary>
    /// Every other sign-in step lives under this path, which ErisimYok and IkinciAdim extend.
    /// </summary>
    public const string Giris = "/giris";
    /// <summary>İkinci doğrulama adımı.</summary>
    public const string IkinciAdim = "/giris/dogrula";
    /// <summary>
    /// Must match the fallback in CalsalorKimlikSecenekleri.ErisimYokHedefi, which repeats this path
    /// as a literal.
    /// </summary>
    public const string ErisimYok = "/giris/erisim-yok";
    /// <summary>
    /// Sign-out path.
    /// </summary>
    public const string Cikis = "/cikis";
    /// <summary>
    /// Page for requesting a reset link.
    /// </summary>
    public const string SifremiUnuttum = "/sifremi-unuttum";
    /// <summary>
    /// Page where the reset token is used to set a new password.
    /// </summary>
    public const string SifreSifirla = "/sifre-sifirla";
    /// <summary>
    /// Page for changing the password while signed in.
    /// </summary>
    public const string SifreDegistir = "/sifre-degistir";

    /// <summary>
    /// Home path; Goreli turns it into "./" rather than an empty string.
    /// </summary>
    public const string Ana = "/";

    /// <summary>
    /// Yolu göreli hâle getirir: baştaki <c>/</c> atılır, kök için <c>./</c>.
    /// </summary>
    public static string Goreli(string yol) => yol == "/" ? "./" : yol.TrimStart('/');
}

/// <summary>
/// Giriş kartındaki "Başka bir kimlik sağlayıcı" bağlantısı.
/// </summary>
/// <param name="Url">Yerel yol ya da dış adres.</param>
public sealed record CalsalorKimlikBaglantisi(string Metin, string Url, string? MetinEn = null)
{
    /// <summary>Bağlantının <i>etkin dildeki</i> metni — bkz. <see cref="CalsalorKimlikMetinleri.Ingilizce"/>.</summary>
    public string YerelMetin =>
        CalsalorKimlikMetinleri.Ingilizce && !string.IsNullOrWhiteSpace(MetinEn) ? MetinEn! : Metin;
}
