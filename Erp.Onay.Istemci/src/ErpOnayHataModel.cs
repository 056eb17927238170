/*
 * Internal records carrying an optional Hata text, or an Urun with its Sablonlar list.
 */
namespace Erp.Onay.Istemci;

internal sealed record ErpOnayHataGovdesi(string? Hata);
internal sealed record ServisBilgisiYaniti(string? Urun, IReadOnlyList<string>? Sablonlar);
