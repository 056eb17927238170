using System;
using System.Text.Json;
using ObtaZa.Core.Crypto;

namespace ObtaZa.Core.Api;

/// <summary>Cihaz parmak izinin donanım parçaları.</summary>
public sealed record FingerprintParts(string Machine, string Cpu, string Mac);

/// <summary>
/// Parmak izi eşleme. İki cihaz, parmak izleri birebir tutuyorsa ya da
/// donanım parçalarından en az <see cref="MinPartMatches"/> tanesi tutuyorsa
/// aynı cihaz sayılır.
/// </summary>
public static class FingerprintMatch
{
    /// <summary>Aynı cihaz sayılmak için tutması gereken en az parça sayısı.</summary>
    public const int MinPartMatches = 2;

    /// <summary>
    /// Only surrounding whitespace is removed; case is handled by the comparison, not here.
    /// </summary>
    public static string Normalize(string? s) => (s ?? "").Trim();

    /// <summary>Büyük/küçük harf duyarsız karşılaştırma; boş değer hiçbir şeyle tutmaz.</summary>
    public static bool Exact(string? a, string? b)
    {
        var t = Normalize(a);
        // Only the left value is tested for emptiness; if it is non-empty, an empty right value
        // can never compare equal.
        return t.Length > 0 && string.Equals(t, Normalize(b),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Tutan parça sayısı (makine, cpu, mac); biri null ise 0.</summary>
    public static int CountMatches(FingerprintParts? a, FingerprintParts? b)
    {
        if (a is null || b is null) return 0;
        var n = 0;
        if (Exact(a.Machine, b.Machine)) n++;
        if (Exact(a.Cpu, b.Cpu)) n++;
        if (Exact(a.Mac, b.Mac)) n++;
        return n;
    }

    /// <summary>
    /// With three parts and a threshold of two, replacing one component (for example the network
    /// card) still counts as the same device; an exact fingerprint match is enough even when the
    /// parts are null.
    /// </summary>
    public static bool IsSameDevice(
        string? storedFp,
        FingerprintParts? storedParts,
        string? incomingFp,
        FingerprintParts? incomingParts) =>
        Exact(storedFp, incomingFp)
        || CountMatches(storedParts, incomingParts) >= MinPartMatches;

    /// <summary>
    /// Parçaları kanonik JSON'a çevirir. Parçalar null ya da tümü boşsa null döner.
    /// </summary>
    public static string? Serialize(FingerprintParts? parts)
    {
        if (parts is null) return null;
        // An all-blank part set would never match anything in CountMatches, so it is stored as
        // null instead.
        if (Normalize(parts.Machine).Length == 0
            && Normalize(parts.Cpu).Length == 0
            && Normalize(parts.Mac).Length == 0)
        {
            return null;
        }
        return Canonical.Serialize(parts);
    }

    /// <summary>
    /// Kanonik JSON'dan parçaları okur; boş ya da bozuk girdide null döner.
    /// </summary>
    public static FingerprintParts? Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return Canonical.Deserialize<FingerprintParts>(json);
        }
        catch (JsonException)
        {
            // Only JsonException is caught here, unlike Ayristir, which also catches
            // CanonicalJsonException.
            return null;
        }
    }
}

/// <summary>
/// Lisansın verdiği modül izni: modül kodu, isteğe bağlı bitiş tarihi ve sınır.
/// </summary>
public sealed record GrantModule(
    string Code,
    DateTimeOffset? EndsAt,
    int? Limit = null);

public sealed record GrantSeats(int Max, int Used);

public sealed record GrantSite(string Code, string Name);
