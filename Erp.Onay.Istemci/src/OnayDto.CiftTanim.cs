// Derlemeye girmez: OnayDto.cs'de ikinci kez duran tanımlar (kazananlar SurecDurumu.cs, OnayOlayi.cs,
// OnayBaslatSonucu.cs); buraya olduğu gibi taşındı. README "Left out of the build".
using System.Text.Json.Serialization;

namespace Erp.Onay.Istemci;

public sealed record OnayBaslatSonucu(int SurecId, OnayBaslatTuru Tur, string SurecDurumu, string? Mesaj);

/// <summary>
/// ZatenVardi means an existing process was returned rather than a new one started.
/// </summary>
public enum OnayBaslatTuru { Baslatildi, ZatenVardi, UygulamaIci, GeriDustu }

/// <summary>
/// Body of a webhook notification; Olay takes the values in OnayOlayTuru and SurecDurumu those in
/// SurecDurumKodu.
/// </summary>
public sealed record OnayOlayi(
    string Olay,
    int TeslimId,
    int SurecId,
    string SurecDurumu,
    string DisKayitTuru,
    string DisKayitNo,
    string? AnaBelgeTip,
    int? AnaBelgeRef,
    string? Karar,
    string? Gerekce,
    string? Kim,
    DateTime Zaman,
    IReadOnlyList<OnayAdimSonuc>? Adimlar = null);

/// <summary>
/// Durum is bound to the JSON name "surecDurumu", matching the field name in OnayOlayi.
/// </summary>
public sealed record SurecDurumu(
    int SurecId,
    [property: JsonPropertyName("surecDurumu")] string Durum,
    string Kanal,
    string Tip,
    string DisKayitTuru,
    string DisKayitNo,
    DateTime BaslamaTarihi,
    DateTime? BitisTarihi,
    string KaynakTarih,
    string? SonKarar,
    IReadOnlyList<OnayAdimSonuc> Adimlar);
