namespace Erp.Logo.Lobjects;

/// <summary>Logo yazmalarına izin verilip verilmediğini denetleyen lisans kancası.</summary>
public interface ILogoYazmaLisansi
{
    /// <summary>
    /// Returns whether writes are allowed, with a reason when they are not.
    /// </summary>
    ValueTask<(bool Yazabilir, string? Neden)> DenetleAsync(CancellationToken ct);
}
