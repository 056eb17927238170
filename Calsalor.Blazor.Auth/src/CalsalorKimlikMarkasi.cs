using Calsalor.Blazor.Auth;
using Microsoft.Extensions.DependencyInjection;

namespace Calsalor.Blazor.Auth;

/// Hesap sayfalarının ürün adı / logo / e-posta etiketi çalışma anındaki markadan çözülür; künye yereldir.
/// Boş alan varsayılana düşer; marka sağlanmıyorsa yerel ayarlar kullanılır.
public static class CalsalorKimlikMarkasi
{
    /// Sunucu kendi adına e-posta gönderirken marka, bağlantının host'undan çözülür.
    public static string EpostaAdi(CalsalorKimlikSecenekleri s, CalsalorMarkaSecenekleri? markalar, string? baglanti) =>
        markalar is not null
        && Uri.TryCreate(baglanti, UriKind.Absolute, out var uri)
            ? CalsalorMarkaCozucu.UrunAdi(CalsalorMarkaCozucu.Coz(uri.Host, markalar), s.UygulamaAdi)
            : s.UygulamaAdi;

    /// <summary>
    /// Without a registered brand context the local name is used; with one, the local name is
    /// handed to it as the fallback for a brand with no product name.
    /// </summary>
    public static string UygulamaAdi(CalsalorKimlikSecenekleri s, IServiceProvider sp) =>
        sp.GetService<ICalsalorMarkaBaglami>()?.UrunAdi(s.YerelUygulamaAdi) ?? s.YerelUygulamaAdi;

    /// <summary>
    /// An empty brand logo counts as missing, so a brand that leaves the logo blank falls back to
    /// the configured logo instead of rendering an empty image source.
    /// </summary>
    public static string LogoUrl(CalsalorKimlikSecenekleri s, IServiceProvider sp) =>
        sp.GetService<ICalsalorMarkaBaglami>()?.Aktif.LogoUrl is { Length: > 0 } logo ? logo : s.LogoUrl;

    /// <summary>
    /// A brand carries no imprint of its own, so the imprint line is always the local one.
    /// </summary>
    public static string Kunye(CalsalorKimlikSecenekleri s, IServiceProvider sp) => s.YerelKunye;
}
