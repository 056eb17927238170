using ObtaZa.Core.Api;

namespace Erp.Licensing.Client;

/// <summary>Kurulumun sunucuya kaydı.</summary>
public interface IInstallationEnrollmentClient
{
    /// <summary>Son başarılı kaydın sonucu; henüz yoksa `null`.</summary>
    InstallationEnrollmentPayload? LastEnrollment { get; }

    /// <summary>Kurulumu sunucuya kaydeder.</summary>
    Task<InstallationEnrollmentPayload> EnrollAsync(CancellationToken ct = default);
}
