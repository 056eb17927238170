/*
 * Immutable event record for the Onay stream: its text properties start as empty strings and the
 * assignee list as an empty array rather than null, while the pending step, last comment and last
 * actor stay nullable.
 */
namespace Erp.Onay.Istemci;

/// <summary>
/// Onay'ın akışta taşıdığı olay.
/// </summary>
public sealed record OnayOlayi
{
    public long TeslimId { get; init; }
    public string Olay { get; init; } = "";

    public int SurecId { get; init; }

    public string SablonKodu { get; init; } = "";
    public string Urun { get; init; } = "";
    public string DisKayitNo { get; init; } = "";

    public string Durum { get; init; } = "";

    public string? BekleyenAdim { get; init; }
    public string? BekleyenAdimAd { get; init; }

    public IReadOnlyList<SurecAtanan> Atananlar { get; init; } = Array.Empty<SurecAtanan>();

    public string? SonYorum { get; init; }

    public string? SonIslemYapan { get; init; }

    public DateTime ZamanUtc { get; init; }
}
