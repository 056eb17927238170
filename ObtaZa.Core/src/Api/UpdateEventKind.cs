/*
 * Names the update events. Offered is defined but left out of Bildirilebilir, so BildirilebilirMi
 * rejects it.
 */
namespace ObtaZa.Core.Api;

/// <summary>
/// İstemcinin sunucuya bildirdiği güncelleme olayları.
/// </summary>
public static class UpdateEventKind
{
    public const string Offered = "Offered";
    public const string Downloaded = "Downloaded";
    public const string Applied = "Applied";
    public const string Failed = "Failed";
    public const string RolledBack = "RolledBack";

    /// <summary>İstemcinin bildirebileceği olaylar.</summary>
    public static readonly IReadOnlyList<string> Bildirilebilir = new[]
    {
        Downloaded, Applied, Failed, RolledBack,
    };

    /// <summary>
    /// Matching ignores case, so "applied" passes, and null returns false.
    /// </summary>
    public static bool BildirilebilirMi(string? tur) =>
        tur != null && Bildirilebilir.Any(t => string.Equals(t, tur, StringComparison.OrdinalIgnoreCase));
}
