namespace Calsalor.Blazor.Auth;

/// <summary>
/// Kimlik çerezindeki claim adları.
/// </summary>
public static class CalsalorClaim
{
    /// <summary>Oturum damgası.</summary>
    public const string Damga = "calsalor:damga";

    /// <summary>Parolanın değiştirilmesi gerektiğini bildirir (değeri <c>"1"</c>).</summary>
    public const string ParolaDegismeli = "calsalor:parola-degismeli";

    /// <summary>Profil grubu.</summary>
    public const string Grup = "calsalor:grup";

    /// <summary>Oturumun bitiş anı.</summary>
    public const string OturumBitis = "calsalor:oturum-bitis";
}
