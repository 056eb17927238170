using ObtaZa.Core.Api;

namespace Erp.Licensing.Client;

/// <summary>
/// Cihaz kimlik bilgileri: lisans id, cihaz id ve gizli anahtar.
/// </summary>
public sealed record DeviceCredentials(int LicenseId, int DeviceId, string Secret)
{
    /// <summary>Grant'ta pozitif cihaz id ve bos olmayan gizli anahtar varsa kimlik bilgisi uretir, yoksa <c>null</c>.</summary>
    public static DeviceCredentials? FromGrant(GrantPayload grant)
        => grant.DeviceId > 0 ? grant.DeviceSecret is { Length: > 0 } secret ? new DeviceCredentials(grant.LicenseId, grant.DeviceId, secret) : null : null;
}

/// <summary>
/// Aktivasyon sonucu: imzali grant ve varsa cihaz kimlik bilgileri.
/// </summary>
public sealed record ActivationResult(SignedGrant Signed, DeviceCredentials? Device)
{
    /// <summary>Imzali grant'in yuku.</summary>
    public GrantPayload Grant => Signed.Grant;

    /// <summary>Cihaz kimlik bilgileri alindiysa ve grant durumu <see cref="LicenseState.Valid"/> ise <c>true</c>.</summary>
    public bool Succeeded => Device is not null && Grant.State == LicenseState.Valid;
}

/// <summary>
/// Offline dosyanin ham baytlari ve cozulmus yuku.
/// </summary>
public sealed record OfflineFile(byte[] Bytes, OfflinePayload Payload);
