/*
 * Immutable data-only records: an environment snapshot, prerequisite entries with a status and a
 * required flag, a recommendation holding two prerequisite lists, and display-ready card rows with
 * string fields.
 */
using System.Collections.Generic;

namespace Erp.Logo;

public sealed record LogoOrtamBilgisi(
    bool LobjectsBulundu,
    string? LobjectsYolu = null,
    bool BridgeAjaniKurulu = false,
    bool? BridgeBulutaErisim = null);

public sealed record LogoOnkosul(
    string Anahtar,
    OnkosulDurumu Durum,
    bool Zorunlu = true);

public sealed record LogoKurulumOnerisi(
    string OnerilenMod,
    string GerekceAnahtari,
    IReadOnlyList<LogoOnkosul> DogrudanOnkosullari,
    IReadOnlyList<LogoOnkosul> BridgeOnkosullari);

public sealed record LogoOnkosulGorunumu(string Metin, string Durum, string DurumMetni);

public sealed record LogoModKarti(
    string Mod,
    string Baslik,
    string Aciklama,
    string NeZaman,
    IReadOnlyList<LogoOnkosulGorunumu> Onkosullar,
    bool Kapali,
    string Engel,
    string Not);
