/*
 * Names a resource by id and display name, with an optional description.
 */
namespace Calsalor.Blazor.Auth;

public sealed record CalsalorKaynak(string Id, string Ad, string? Aciklama = null);
