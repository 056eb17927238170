namespace Erp.Update.Client;

/// <summary>Sağlık kapısı: güncellenen uygulamanın <c>/healthz</c> ucu beklenen sürümü bildiriyor mu.</summary>
public interface IGuncellemeSagligi
{
    /// <summary>
    /// <paramref name="healthz"/> adresini bir kez yoklar; ulaşamama dahil her sonuç
    /// <see cref="SaglikSonucu"/> olarak döner (yalnız çağıranın iptali fırlatılır).
    /// </summary>
    Task<SaglikSonucu> DenetleAsync(Uri healthz, string beklenenSurum, string? beklenenUrun = null,
        CancellationToken ct = default);
}
