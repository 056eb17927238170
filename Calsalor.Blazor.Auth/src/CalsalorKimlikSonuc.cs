/*
 * Carries an operation's success flag and, on failure, its error codes.
 */
#pragma warning disable CS1591
namespace Calsalor.Blazor.Auth;

/// <summary>Kullanıcı işlemlerinin sonucu; başarısızlıkta hata kodları döner.</summary>
public sealed record CalsalorKimlikSonuc(bool Basarili, IReadOnlyList<string> Hatalar)
{
    public static readonly CalsalorKimlikSonuc Tamam = new(true, Array.Empty<string>());
    /// <summary>
    /// Zero codes still yields a failure with an empty list.
    /// </summary>
    public static CalsalorKimlikSonuc Hata(params string[] kodlar) => new(false, kodlar);
}
