using ERP.Core.Models;

namespace ERP.Core.Contracts;

/// <summary>Bir sağlayıcıda açılmış tek firma/dönem oturumu.</summary>
public interface IErpSession : IAsyncDisposable
{
}

/// <summary>ERP sağlayıcısı: yetenekleri bildirir ve oturum açar.</summary>
public interface IErpProvider
{
    IErpCapabilities Capabilities { get; }

    Task<IErpSession> LoginAsync(ErpLoginRequest request, CancellationToken cancellationToken);
}

/// <summary>Sağlayıcının adı ve sürümleri; okunan verinin kaynağı (<see cref="ErpProvenance"/>) buradan kurulur.</summary>
public interface IErpCapabilities
{
    string ProviderName { get; }
    string ProviderVersion { get; }
    string BackendVersion { get; }
    string SchemaFingerprint { get; }
}
