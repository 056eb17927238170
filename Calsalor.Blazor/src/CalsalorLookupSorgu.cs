namespace Calsalor.Blazor;

/// <summary>
/// Lookup'ın sayfalanmış bir penceresi: arama metni, atlanacak ve alınacak kayıt sayısı.
/// </summary>
public sealed record CalsalorLookupSorgu(string Arama, int Atla, int Al);
