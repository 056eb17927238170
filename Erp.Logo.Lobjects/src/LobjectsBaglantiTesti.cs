using System.Text.Json;

namespace Erp.Logo.Lobjects;

/// <summary>
/// LOBJECTS "Baglantiyi Test Et": ayar LObjects kanali icin dogrulanir, ardindan
/// list_firms ile firma listesi okunur; hata mesaji sonuca aktarilir.
/// </summary>
public sealed class LobjectsBaglantiTesti : ILobjectsBaglantiTesti
{
    private readonly ILobjectsCagirici lobj;

    public LobjectsBaglantiTesti(ILobjectsCagirici lobj) => this.lobj = lobj;

    public async Task<LogoTestSonucu> TestAsync(LogoBaglantiAyari a, CancellationToken ct = default)
    {
        (bool tamam, string hata) = LobjectsHazirlik.Ayar(a with { Kanal = "LObjects" });
        if (!tamam)
        {
            return new(false, hata, []);
        }
        try
        {
            IReadOnlyList<LogoFirmaBilgisi> firmalar = await lobj.FirmalariListeleAsync(a, ct);
            return new(true, null, firmalar);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new(false, ex.Message, []);
        }
    }
}
