namespace Erp.Licensing.Client.Gate;

/// <summary>İptal listesinin yerel durumu: iptalli kid'ler, imleç ve iptalli çevrimdışı dosyalar.</summary>
public sealed record RevokedKidState(
    IReadOnlyList<string> Kids,
    DateTimeOffset? Since,
    long SinceId,
    IReadOnlyList<string>? Files = null);
