/*
 * Lists the three update modes and checks a value against them.
 */
namespace ObtaZa.Core.Api;

/// <summary>Otomatik güncelleme kipleri. Liste tek yerde.</summary>
public static class UpdateMode
{
    public const string Auto = "auto";
    public const string Approved = "approved";
    public const string Off = "off";

    /// <summary>
    /// The check is case-sensitive, so "Auto" is invalid and null gives false.
    /// </summary>
    public static bool Gecerli(string? kip) =>
        kip != null && (kip == Auto || kip == Approved || kip == Off);

    public static readonly IReadOnlyList<string> Tumu = new[] { Auto, Approved, Off };
}
