namespace Erp.Licensing.Client;

/// <summary>Kurulum kimliğinin yerel deposu.</summary>
internal interface IInstallationIdentityStore
{
    /// <summary>Kayıtlı kimliği okur; yoksa oluşturur.</summary>
    Task<InstallationIdentity> ReadOrCreateAsync(CancellationToken ct = default);

    /// <summary>API anahtarını kimliğe kaydeder.</summary>
    Task<InstallationIdentity> SaveApiKeyAsync(string apiKey, CancellationToken ct = default);
}
