using Microsoft.Extensions.Options;

namespace Erp.Onay.Istemci;

/// <summary>
/// ErpOnayAyarlari'ni yapılandırmadan bağlanan seçeneklerden verir; her çağrıda güncel değeri okur.
/// </summary>
public sealed class YapilandirmaAyarSaglayici(IOptionsMonitor<ErpOnayAyarlari> ayarlar) : IErpOnayAyarSaglayici
{
    public Task<ErpOnayAyarlari> GetirAsync(CancellationToken ct = default) => Task.FromResult(ayarlar.CurrentValue);
}
