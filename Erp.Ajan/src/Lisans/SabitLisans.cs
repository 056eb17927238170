/*
 * Reports a fixed, always valid licence with the given modules. Status and refresh return the same
 * record, and a module counts as open when its name is blank or in the list, compared without
 * regard to case.
 */
namespace Erp.Ajan.Lisans;

/// <summary>Sabit modül listesiyle lisans — yalnız geliştirme ortamında <c>Ajan:Lisans:Gelistirme</c> açıkken <c>AddErpAjan</c> kaydeder.</summary>
public sealed class SabitLisans(IReadOnlyList<string> moduller, string kaynak) : IAjanLisans
{
    private readonly AjanLisansDurumu _d = new("Valid", true, moduller, null, null, kaynak, null);

    public Task<AjanLisansDurumu> DurumAsync(CancellationToken ct = default) => Task.FromResult(_d);
    public Task<AjanLisansDurumu> YenileAsync(CancellationToken ct = default) => Task.FromResult(_d);
    public Task<bool> ModulAcikAsync(string modul, CancellationToken ct = default) => Task.FromResult(_d.ModulAcik(modul));
}
