/*
 * Decides whether a user must pass a TOTP second step and checks the code. Both methods read the
 * user's record from IkiAdimDeposu, and a successful check spends the matched time step through
 * AdimKullanAsync, so the same code cannot be used twice.
 */
using Calsalor.Blazor.Auth;

namespace BorcTakip.App.Altyapi;

public sealed class BorcTakipIkinciAdim : ICalsalorIkinciAdim
{
    private readonly IkiAdimDeposu _depo;
    private readonly TimeProvider _saat;

    public BorcTakipIkinciAdim(IkiAdimDeposu depo, TimeProvider saat)
    {
        _depo = depo;
        _saat = saat;
    }

    public async Task<bool> GerekliMiAsync(CalsalorKullanici kullanici, CancellationToken ct = default)
    {
        // Demo hesap iki adımdan muaftır.
        var demo = Calsalor.Blazor.Auth.CalsalorKimlikSecenekleri.DemoHesabiMi(kullanici.KullaniciAdi);
        if (demo) return false;

        var kayit = await _depo.GetirAsync(kullanici.KullaniciAdi, ct);
        return kayit?.Etkin == true;
    }

    public async Task<bool> DogrulaAsync(CalsalorKullanici kullanici, string kod,
        CancellationToken ct = default)
    {
        var kayit = await _depo.GetirAsync(kullanici.KullaniciAdi, ct);
        if (kayit is not { Etkin: true }) return false;

        // A null step from Totp.Dogrula means the code was rejected. The last spent step is passed
        // in, and the current UTC time comes from the injected TimeProvider.
        if (Totp.Dogrula(kayit.Sir, kod, kayit.SonAdim, _saat.GetUtcNow().UtcDateTime) is not { } adim)
            return false;

        return await _depo.AdimKullanAsync(kullanici.KullaniciAdi, adim, ct);
    }
}
