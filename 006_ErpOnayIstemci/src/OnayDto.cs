using System.Text.Json.Serialization;

namespace Erp.Onay.Istemci;

public sealed record OnayAdimSonuc(string AdimKodu, string Rol, string Karar, string Kim, DateTime? Zaman, string? Gerekce);

public sealed record OnayBaslatIstegi(
    string DisKayitTuru,
    string DisKayitNo,
    string SurecTipi,
    string? AnaBelgeTip,
    int? AnaBelgeRef,
    string OzelKod1,
    string OzelKod2,
    string KullaniciKodu,
    OnayRevizyon Revizyon,
    IReadOnlyList<OnayKalem> Kalemler);

public sealed record OnayBaslatSonucu(int SurecId, OnayBaslatTuru Tur, string SurecDurumu, string? Mesaj);

/// <summary>
/// ZatenVardi means an existing process was returned rather than a new one started.
/// </summary>
public enum OnayBaslatTuru { Baslatildi, ZatenVardi, UygulamaIci, GeriDustu }

public sealed record OnayKalem(
    string DisKalemKod,
    string Ad,
    decimal Miktar,
    decimal Fiyat,
    int? AnaBelgeKalemRef);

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

public sealed record OnayRevizyon(
    string Sebep,
    string Kim,
    DateTime? Zaman = null,
    int? Sira = null,
    string? AnaBelgeTip = null,
    int? AnaBelgeRef = null,
    string? DisKayitNo = null);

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
