using Erp.Licensing.Client;
using ObtaZa.Core.Api;

namespace Erp.Update.Client;

/// <summary>
/// Güncelleme sunucusunun (<c>/api/v1/update</c>) müşteri tarafı: bu kurulum için güncelleme var mı
/// diye sorar ve uygulama olaylarını bildirir.
/// </summary>
public interface IGuncellemeIstemcisi
{
    /// <summary>İmzası ve nonce'u doğrulanmış güncelleme künyesini döndürür.</summary>
    Task<UpdatePayload> KontrolEtAsync(DeviceCredentials cred, string? kuruluSurum, CancellationToken ct = default);

    /// <summary><see cref="KontrolEtAsync"/> gibi; doğrulanmış künyeyle birlikte ham imzalı zarfı da döndürür.</summary>
    Task<GuncellemeKontrolSonucu> KontrolEtHamAsync(DeviceCredentials cred, string? kuruluSurum, CancellationToken ct = default);

    /// <summary>Bir güncelleme olayını (<see cref="UpdateEventKind.Bildirilebilir"/>) sunucuya bildirir.</summary>
    Task BildirAsync(DeviceCredentials cred, string tur, string? eskiSurum, string? yeniSurum,
        string? detay = null, CancellationToken ct = default);
}
