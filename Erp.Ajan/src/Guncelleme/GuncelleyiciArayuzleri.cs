/*
 * Declares the updater's extension points: a source for a manually entered key and a supplier of
 * extra JSON fields. It also declares the enums that name the outcome of a key write and where the
 * key came from.
 */
using System.Text.Json.Nodes;

namespace Erp.Ajan.Guncelleme;

/// <summary>Elle girilen güncelleme anahtarını verir.</summary>
public interface IGuncelleyiciElleAnahtar
{
    ValueTask<string?> AnahtarAsync(CancellationToken ct);
}

/// <summary>Sonuca iliştirilecek ek alanlar.</summary>
public interface IGuncelleyiciEkAlanlar
{
    JsonObject Alanlar();
}

public enum GuncelleyiciYazmaSonucu
{
    Denenmedi, KuruluDegil, AclGuvensiz, AnahtarYok, Yazildi, ZatenGuncel, AnahtarKaldirildi, Hata, EksikYapilandirma,
}

public enum GuncellemeAnahtarKaynagi { Yok, OtomatikKayit, ElleEkran, ElleAyarDosyasi, ElleUrun }
