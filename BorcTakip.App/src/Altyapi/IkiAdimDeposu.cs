using System.Collections.Concurrent;
using System.Data;
using System.Security.Cryptography;
using Erp.Ajan.Veri;
using Calsalor.Blazor.Auth;
using Microsoft.AspNetCore.DataProtection;

namespace BorcTakip.App.Altyapi;

/// <summary>BT_IkiAdim satırı. Sır, depoda korunmuş hâliyle taşınır.</summary>
public sealed record IkiAdimKaydi(string KullaniciAdi, string Sir, bool Etkin, long SonAdim, DateTimeOffset Degisiklik);

/// <summary>
/// Authenticator (TOTP) için kullanıcı sırrı (<c>dbo.BT_IkiAdim</c>).
/// Sırrı DataProtection'la saklarız; veritabanına düz metin olarak yazılmaz.
/// </summary>
public sealed class IkiAdimDeposu
{
    private readonly AjanSql _sql;
    private readonly IDataProtector _protector;
    private readonly TimeProvider _saat;

    public IkiAdimDeposu(AjanSql sql, IDataProtectionProvider dp, TimeProvider saat)
    {
        _sql = sql;
        _saat = saat;
        // The purpose string isolates these payloads; changing it makes every stored secret fail
        // to unprotect, so those users read as having no record.
        _protector = dp.CreateProtector("BorcTakip.IkiAdim.v1");
    }

    private static string T => "dbo.BT_IkiAdim";

    public async Task<IkiAdimKaydi?> GetirAsync(string kullanici, CancellationToken ct = default)
    {
        // Without a configured database there is no record, so the second step is never required.
        if (!_sql.Yapilandirildi) return null;

        var liste = await _sql.SorguAsync(
            $"SELECT KullaniciAdi, Sir, Etkin, SonAdim, Degisiklik FROM {T} WHERE KullaniciAdi = @k",
            x => new IkiAdimKaydi(x.GetString(0), x.GetString(1), x.GetBoolean(2), x.GetInt64(3),
                                  (DateTimeOffset)x.GetValue(4)),
            ct,
            ("@k", kullanici));

        var kayit = liste.FirstOrDefault();
        if (kayit is null) return null;

        // A secret that no longer unprotects, for example after a key ring loss, is treated as no
        // record, which also turns the second step off for that user.
        try { return kayit with { Sir = _protector.Unprotect(kayit.Sir) }; }
        catch (CryptographicException) { return null; }
    }

    /// <summary>Etkin hesapların adları; giriş ekranının oturum açmadan bakması için.</summary>
    public async Task<IReadOnlyList<string>> EtkinlerAsync(CancellationToken ct = default)
    {
        // With no database configured the login screen gets an empty list.
        if (!_sql.Yapilandirildi) return new List<string>();

        return await _sql.SorguAsync(
            $"SELECT KullaniciAdi FROM {T} WHERE Etkin = 1 ORDER BY KullaniciAdi",
            x => x.GetString(0), ct);
    }

    /// <summary>
    /// Bekleyen tek kurulumun olmaması için yeni sorulduğunda önceki sır
    /// geçersiz kılınır; etkinleştirilene kadar hesap 2. adımdan geçmez.
    /// </summary>
    public Task BaslatAsync(string kullanici, string sir, CancellationToken ct = default)
        => _sql.CalistirAsync(
            $"""
            MERGE {T} AS h USING (SELECT @k AS KullaniciAdi) AS k ON h.KullaniciAdi = k.KullaniciAdi
            WHEN MATCHED THEN UPDATE SET Sir = @s, Etkin = 0, SonAdim = 0, Degisiklik = @z
            WHEN NOT MATCHED THEN INSERT (KullaniciAdi, Sir, Etkin, SonAdim, Degisiklik) VALUES (@k, @s, 0, 0, @z);
            """,
            ct,
            ("@k", kullanici), ("@s", _protector.Protect(sir)), ("@z", _saat.GetUtcNow()));

    /// <summary>
    /// The accepted setup step is stored as SonAdim so the same code cannot be used again for the
    /// first login.
    /// </summary>
    public Task EtkinlestirAsync(string kullanici, long adim, CancellationToken ct = default)
        => _sql.CalistirAsync(
            $"UPDATE {T} SET Etkin = 1, SonAdim = @a, Degisiklik = @z WHERE KullaniciAdi = @k",
            ct, ("@k", kullanici), ("@a", adim), ("@z", _saat.GetUtcNow()));

    /// <summary>
    /// Geçen adım yalnız artar; aynı adımı yarışan iki giriş kullanamaz.
    /// Etkilenen satır 0 ise adım geçersizdir ya da başkası az önce aynı adımı
    /// harcamıştır.
    /// </summary>
    public async Task<bool> AdimKullanAsync(string kullanici, long adim, CancellationToken ct = default)
    {
        // The SonAdim < @a condition makes the update atomic: of two logins racing with the same
        // step, only one changes the row, and an older step never moves the counter back.
        var n = await _sql.CalistirAsync(
            $"UPDATE {T} SET SonAdim = @a WHERE KullaniciAdi = @k AND SonAdim < @a",
            ct, ("@k", kullanici), ("@a", adim));

        // Zero rows means the step was not newer than SonAdim or the user has no row; either way
        // the code is rejected.
        return n == 1;
    }

    public Task SilAsync(string kullanici, CancellationToken ct = default)
        => _sql.CalistirAsync($"DELETE FROM {T} WHERE KullaniciAdi = @k", ct, ("@k", kullanici));
}
