#pragma warning disable CS1591
namespace Calsalor.Blazor.Auth;

/// <summary>Denetim kaydı: kimin, ne zaman, nasıl kaydoldu / giriş yaptı.</summary>
public sealed record CalsalorKimlikOlayi(DateTimeOffset ZamanUtc, string Tur, string? KullaniciAdi, bool Basarili,
                                    string? Ayrinti, string? IstemciIp = null, string? Yapan = null);
