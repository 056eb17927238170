/*
 * Adapts the Lobjects debt-closing calls to IBorcKapatici: the constructor stores a caller and a
 * connection setting, and each method passes both, along with its own arguments, to a static
 * LobjectsBorcKapama method and returns that task unchanged.
 */
using Erp.Logo;
using Erp.Logo.Lobjects;

namespace Erp.BorcKapama;

/// <summary>
/// <see cref="IBorcKapatici"/>nin Lobjects karşılığı. İki metot da işi
/// <see cref="LobjectsBorcKapama"/>ya yönlendirir.
/// </summary>
public sealed class LobjectsBorcKapatici : IBorcKapatici
{
    private readonly ILobjectsCagirici _cagirici;
    private readonly LogoBaglantiAyari _ayar;

    public LobjectsBorcKapatici(ILobjectsCagirici cagirici, LogoBaglantiAyari ayar)
    {
        _cagirici = cagirici;
        _ayar = ayar;
    }

    /// <summary>
    /// BorcKapamaUygulayici calls this with CancellationToken.None, so a started close is never
    /// cancelled through ct.
    /// </summary>
    public Task<LogoBorcKapamaSonucu> KapatAsync(long alacakRef, DateTime baslangic, DateTime bitis,
        LogoPaytransBeklenen beklenen, CancellationToken ct)
        => LobjectsBorcKapama.BorcKapatFifoAsync(_cagirici, _ayar, alacakRef, baslangic, bitis, beklenen, ct);

    public Task<LogoBorcKapamaSonucu> GeriAlAsync(long paytransRef,
        LogoPaytransBeklenen beklenen, CancellationToken ct)
        => LobjectsBorcKapama.BorcKapamaGeriAlAsync(_cagirici, _ayar, paytransRef, beklenen, ct);
}
