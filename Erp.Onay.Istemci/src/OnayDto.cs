/*
 * Immutable records that carry data and hold no logic: OnayBaslatIstegi nests one OnayRevizyon and
 * a read-only list of OnayKalem, while OnayAdimSonuc stands alone.
 */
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

public sealed record OnayKalem(
    string DisKalemKod,
    string Ad,
    decimal Miktar,
    decimal Fiyat,
    int? AnaBelgeKalemRef);

/// <summary>
/// Only Sebep and Kim must be supplied; every other member defaults to null, so callers can leave
/// them out.
/// </summary>
public sealed record OnayRevizyon(
    string Sebep,
    string Kim,
    DateTime? Zaman = null,
    int? Sira = null,
    string? AnaBelgeTip = null,
    int? AnaBelgeRef = null,
    string? DisKayitNo = null);
