namespace ObtaZa.Core.Api;

/// <summary>Sorgu yanıtındaki <c>Update.Package</c> nesnesi.</summary>
public sealed record UpdatePackage(string Url, string Sha256, long Size);
