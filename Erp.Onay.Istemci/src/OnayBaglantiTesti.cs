/*
 * Immutable connection-test result in which only Basarili is required and the other fields default
 * to null.
 */
namespace Erp.Onay.Istemci;

public sealed record OnayBaglantiTesti(
    bool Basarili,
    string? Urun = null,
    IReadOnlyList<string>? Sablonlar = null,
    string? Mesaj = null);
