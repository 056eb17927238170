/*
 * Defines the severity names. Gecerli accepts only their exact lowercase forms, while Acil ignores
 * case and treats null or any unknown value as urgent.
 */
namespace ObtaZa.Core.Api;

/// <summary>Güncelleme ağırlığı.</summary>
public static class UpdateSeverity
{
    public const string Normal = "normal";
    public const string Security = "security";
    public const string Critical = "critical";

    public static readonly IReadOnlyList<string> Tumu = new[] { Normal, Security, Critical };

    /// <summary>
    /// For example, "Security" fails here but still counts as urgent.
    /// </summary>
    public static bool Gecerli(string? agirlik) =>
        agirlik != null && (agirlik == Normal || agirlik == Security || agirlik == Critical);

    /// <summary>
    /// Normal dışındaki her ağırlık acil sayılır.
    /// </summary>
    public static bool Acil(string? agirlik) => !string.Equals(agirlik, Normal, StringComparison.OrdinalIgnoreCase);
}
