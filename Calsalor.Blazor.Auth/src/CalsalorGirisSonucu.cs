/*
 * Immutable result of a sign-in attempt; ParolaDegismeli reads the attached user's flag and is
 * false when no user is attached.
 */
using Calsalor.Blazor.Auth;

namespace Calsalor.Blazor.Auth;

/// <summary>Giriş denemesinin sonucu.</summary>
public sealed record CalsalorGirisSonucu(
    bool Basarili,
    string? Hata = null,
    CalsalorKullanici? Kullanici = null,
    DateTimeOffset? KilitBitisUtc = null)
{
    public bool ParolaDegismeli => Kullanici?.ParolaDegismeli ?? false;
}
