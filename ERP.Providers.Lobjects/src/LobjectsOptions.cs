namespace ERP.Providers.Lobjects;

/// <summary>
/// Logo Tiger → LOBJECTS.DLL entegrasyonu için yapılandırma.
/// </summary>
public sealed class LobjectsOptions
{
    /// <summary>
    /// LoginRequest.Extension boşken kullanılan varsayılan.
    /// Format: "FirmaNo,DonemNo" (Logo Tiger kuralı).
    /// </summary>
    public string LoginExtension { get; set; } = string.Empty;

    /// <summary>
    /// STA worker thread kuyruğu kapasitesi (varsayılan 64).
    /// </summary>
    public int WorkerQueueCapacity { get; set; } = 64;

    /// <summary>
    /// Logo veritabanı için opsiyonel MSSQL bağlantı dizesi.
    /// </summary>
    public string? LogoSqlConnectionString { get; set; }
}
