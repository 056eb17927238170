namespace Erp.Onay.Istemci;

/// <summary>
/// ErpOnayAyarlari'ni sağlar.
/// </summary>
public interface IErpOnayAyarSaglayici
{
    /// <summary>
    /// Called on each webhook request, so settings can change without a restart.
    /// </summary>
    Task<ErpOnayAyarlari> GetirAsync(CancellationToken ct = default);
}
