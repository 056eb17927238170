namespace Erp.Logo.Lobjects;

/// <summary>Her zaman izin veren yazma lisansı denetimi.</summary>
public sealed class SerbestLogoYazmaLisansi : ILogoYazmaLisansi
{
    /// <summary>
    /// It never refuses, so writes are never blocked by a licence check.
    /// </summary>
    public ValueTask<(bool Yazabilir, string? Neden)> DenetleAsync(CancellationToken ct) =>
        ValueTask.FromResult<(bool, string?)>((true, null));
}
