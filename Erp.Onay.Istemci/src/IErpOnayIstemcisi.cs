/*
 * Contract for starting, querying and cancelling a process by integer id, plus a connection test
 * that returns OnayBaglantiTesti.
 */
namespace Erp.Onay.Istemci;

public interface IErpOnayIstemcisi
{
    Task<OnayBaslatSonucu> BaslatAsync(OnayBaslatIstegi istek, CancellationToken ct = default);
    Task<SurecDurumu> DurumAsync(int surecId, CancellationToken ct = default);
    Task<SurecDurumu> IptalAsync(int surecId, string? gerekce = null, CancellationToken ct = default);

    Task<OnayBaglantiTesti> TestEtAsync(CancellationToken ct = default);
}
