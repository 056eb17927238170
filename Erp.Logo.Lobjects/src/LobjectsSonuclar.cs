/*
 * Result records for write and lookup calls; a write result also carries an update flag and the
 * skipped fields with reasons, which default to empty.
 */
namespace Erp.Logo.Lobjects;

public sealed record LobjectsYazimSonucu(
    bool Basarili,
    int? LogicalRef,
    string? Numara,
    string? Hata)
{
    public bool Guncellendi { get; init; }
    public IReadOnlyList<string> AtlananAlanlar { get; init; } = [];
    public IReadOnlyList<string> AtlamaNedenleri { get; init; } = [];
}

public sealed record LobjectsBulmaSonucu(bool Bulundu, int? LogicalRef);
