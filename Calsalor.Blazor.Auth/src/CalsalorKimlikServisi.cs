/*
 * Provides the identity side of a Blazor app: password login with lockout, a second login step,
 * building a ClaimsPrincipal, session stamp checks, password change, self-service and admin
 * resets, user save and delete, and first-run seeding of admin and demo accounts. Every path loads
 * a CalsalorKullanici through the injected store, changes it, saves it with KaydetAsync and then
 * writes an audit event through DenetleAsync. The verifier and hasher come from
 * ICalsalorParolaOzetleyici, and the stamp and token checks come from CalsalorSifirlamaJetonu.
 * Reset request rate limits are kept in memory per instance in _istekler, and all timestamps come
 * from the injected TimeProvider.
 */
using Microsoft.AspNetCore.DataProtection;
using System.Collections.Concurrent;
using System.Security.Claims;

namespace Calsalor.Blazor.Auth;

/// <summary>Kimlik sunucusu: giriş, parola değiştirme/sıfırlama, yönetici işlemleri ve iddia üretimi. Proje kimlik doğrulamayı kendisi yapar; bu sınıf yalnız kimliği sağlar, oturumu açmaz.</summary>
public sealed class CalsalorKimlikServisi
{
    /// <summary>Kullanıcı yokken de aynı pbkdf2 maliyeti ödensin diye (zaman saldırısı) doğrulanan, hiçbir zaman eşleşmeyecek sahte özet.</summary>
    private readonly string _sahteOzet;
    /// <summary>
    /// Hasher used for every hash and verify in this class; defaults to the shared default instance
    /// when none is injected.
    /// </summary>
    private readonly ICalsalorParolaOzetleyici _ozet;
    private readonly ICalsalorKullaniciDeposu _depo;
    private readonly CalsalorKimlikSecenekleri _secenekler;
    private readonly CalsalorParolaPolitikasi _politika;
    private readonly CalsalorSifirlamaJetonu _jeton;
    /// <summary>
    /// Optional brand settings, passed only to the reset message builder.
    /// </summary>
    private readonly CalsalorMarkaSecenekleri? _markalar;
    private readonly ICalsalorKimlikDenetimi? _denetim;
    private readonly ICalsalorEpostaGonderici? _eposta;
    private readonly ICalsalorMesajGonderici? _mesaj;
    /// <summary>
    /// Injectable clock; every timestamp here goes through Simdi, so a fake provider controls lock
    /// expiry and the rate-limit window.
    /// </summary>
    private readonly TimeProvider _saat;

    /// <summary>Sıfırlama isteği sınırı: anahtar (e-posta/ip) → istek zamanları.</summary>
    private readonly ConcurrentDictionary<string, Queue<DateTimeOffset>> _istekler = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Son başlatılan sıfırlama gönderiminin görevi.</summary>
    internal Task SonGonderim { get; private set; } = Task.CompletedTask;

    public CalsalorKimlikServisi(ICalsalorKullaniciDeposu depo, CalsalorKimlikSecenekleri secenekler, CalsalorSifirlamaJetonu jeton, ICalsalorKimlikDenetimi? denetim = null, ICalsalorEpostaGonderici? eposta = null, TimeProvider? saat = null, ICalsalorMesajGonderici? mesaj = null, ICalsalorParolaOzetleyici? ozetleyici = null, CalsalorMarkaSecenekleri? markalar = null)
    {
        _markalar = markalar;
        // The hasher is resolved before the dummy hash, so the dummy carries the same cost
        // parameters as real hashes from the same hasher.
        _ozet = ozetleyici ?? CalsalorVarsayilanParolaOzetleyici.Ornek;
        // A fresh GUID is hashed on each construction, so no real password is expected to verify
        // against the dummy.
        _sahteOzet = _ozet.Ozetle(Guid.NewGuid().ToString());
        // The policy is built once from the options and is exposed unchanged through Politika.
        _depo = depo; _secenekler = secenekler; _politika = new CalsalorParolaPolitikasi(secenekler); _jeton = jeton;
        _denetim = denetim;
        _eposta = eposta;
        _mesaj = mesaj;
        _saat = saat ?? TimeProvider.System;
    }

    public CalsalorParolaPolitikasi Politika => _politika;

    /// <summary>Varsayılan özetleyiciyle parolanın özetini üretir.</summary>
    public static string ParolaOzetle(string parola) => CalsalorVarsayilanParolaOzetleyici.Ornek.Ozetle(parola);

    /// <summary>E-posta kanalı kurulmuşsa true: "Parolamı unuttum" gerçekten e-posta yollar.</summary>
    public bool EpostaKanaliAcik => _eposta != null;

    /// <summary>Kimlik seçenekleri.</summary>
    public CalsalorKimlikSecenekleri Secenekler => _secenekler;

    /// <summary>Mesaj (WhatsApp) kanalı kurulmuşsa true.</summary>
    public bool WhatsAppKanaliAcik => _mesaj != null;

    /// <summary>
    /// True when at least one reset channel, e-mail or message, is configured.
    /// </summary>
    public bool SifremiUnuttumAcikMi => EpostaKanaliAcik || WhatsAppKanaliAcik;

    /// <summary>Her karakter kümesinden en az bir karakter içeren rastgele geçici parola üretir.</summary>
    public static string GeciciParolaUret(int uzunluk = 14)
    {
        // The sets leave out look-alike characters such as I, O, l, 0 and 1, which keeps temporary
        // passwords readable.
        string kume0 = "ABCDEFGHJKLMNPQRSTUVWXYZ", kume1 = "abcdefghijkmnpqrstuvwxyz", kume2 = "23456789", kume3 = "!@#%*-_+", hepsi = kume0 + kume1 + kume2 + kume3;
        var parca = new[] { kume0, kume1, kume2, kume3 };
        // Lengths below 8, including zero or negative, are raised to 8.
        var dizi = new char[Math.Max(uzunluk, 8)];
        for (int i = 0; i < dizi.Length; i++)
        {
            // Positions 0 to 3 take one character from each set in turn, and the rest take
            // characters from the union; with length 14 that is 4 guaranteed characters plus 10
            // free ones.
            string havuz = i < parca.Length ? parca[i] : hepsi;
            dizi[i] = havuz[System.Security.Cryptography.RandomNumberGenerator.GetInt32(havuz.Length)];
        }
        // Shuffling afterwards spreads the guaranteed characters, so the first four positions do
        // not always follow the uppercase, lowercase, digit, symbol order.
        System.Security.Cryptography.RandomNumberGenerator.Shuffle(dizi.AsSpan());
        return new string(dizi);
    }

    /// <summary>
    /// Current UTC time from the injected clock.
    /// </summary>
    private DateTimeOffset Simdi => _saat.GetUtcNow();

    public async Task<CalsalorGirisSonucu> GirisAsync(string kullaniciAdi, string parola, string? ip, CancellationToken ct = default)
    {
        // A null or whitespace-only name becomes empty and skips the store lookup entirely.
        kullaniciAdi = (kullaniciAdi ?? string.Empty).Trim();
        CalsalorKullanici? k = kullaniciAdi.Length == 0 ? null : await _depo.BulAsync(kullaniciAdi, ct);
        // Demo kapalıyken demo hesabıyla giriş, bilinmeyen hesap gibi sahte-özet yoluna gider.
        if (k != null && !_secenekler.DemoAcik && CalsalorKimlikSecenekleri.DemoHesabiMi(k.KullaniciAdi)) k = null;

        // Unknown accounts get the same generic "GecersizBilgi" code as a wrong password, so
        // callers cannot tell the two apart.
        if (k == null)
        {
            _ = _ozet.Dogrula(_sahteOzet, parola ?? string.Empty);   // zaman dengesi: varlık sızdırılmasın
            await DenetleAsync("LOGIN", kullaniciAdi, false, "Bilinmeyen kullanıcı", ip, ct: ct);
            return new CalsalorGirisSonucu(false, "GecersizBilgi");
        }
        // The lock is checked before the password, so attempts on a locked account neither verify
        // the password nor raise the failure counter.
        if (k.KilitBitisUtc is { } kilit && kilit > Simdi)
        {
            await DenetleAsync("LOGIN", k.KullaniciAdi, false, $"Kilitli ({kilit:O})", ip, ct: ct);
            return new CalsalorGirisSonucu(false, "Kilitli", KilitBitisUtc: kilit);
        }
        // The password is checked before the active flag, so the "Pasif" result is shown only to
        // someone who knows the correct password; wrong guesses on an inactive account still count
        // toward lockout.
        if (!ParolaDogruMu(k, parola))
            return await HataliDenemeAsync(k, "LOGIN", "Hatalı parola", "GecersizBilgi", ip, ct);

        // An inactive account with a correct password is rejected without resetting its counter or
        // saving.
        if (!k.AktifMi)
        {
            await DenetleAsync("LOGIN", k.KullaniciAdi, false, "Pasif kullanıcı", ip, ct: ct);
            return new CalsalorGirisSonucu(false, "Pasif");
        }

        // A successful login clears the failure counter and any expired lock before saving.
        k.HataliGirisSayisi = 0;
        k.KilitBitisUtc = null;
        k.SonGirisUtc = Simdi;
        // The password is verified a second time here only to read the rehash signal that
        // ParolaDogruMu discards.
        if (_ozet.Dogrula(k.ParolaOzeti, parola!) == CalsalorParolaDogrulama.GecerliYenidenOzetle)
            k.ParolaOzeti = _ozet.Ozetle(parola!);   // eski parametreyle üretilmiş özet kendi kendine yenilenir
        await _depo.KaydetAsync(k, ct);
        await DenetleAsync("LOGIN", k.KullaniciAdi, true, $"ParolaDegismeli={k.ParolaDegismeli}", ip, ct: ct);
        return new CalsalorGirisSonucu(true, Kullanici: k);
    }

    /// <summary>Hatalı deneme ortak yolu: sayacı artırır, eşikte kilitler, denetler.</summary>
    private async Task<CalsalorGirisSonucu> HataliDenemeAsync(CalsalorKullanici k, string olay, string neden, string hata, string? ip, CancellationToken ct)
    {
        // Login and second-step failures share this counter, so a mix of wrong passwords and wrong
        // codes adds up to one threshold.
        k.HataliGirisSayisi++;
        k.SonHataliGirisUtc = Simdi;
        DateTimeOffset? yeniKilit = null;
        // With a threshold of 5, the fifth failure sets a lock until now plus KilitSuresi and
        // resets the counter to 0, so after the lock expires the user gets a full set of attempts
        // again.
        if (k.HataliGirisSayisi >= _secenekler.KilitEsigi)
        {
            yeniKilit = Simdi + _secenekler.KilitSuresi;
            k.KilitBitisUtc = yeniKilit;
            k.HataliGirisSayisi = 0;
        }
        // The change time is updated only on the failure path; the success paths update only
        // SonGirisUtc.
        k.DegisiklikUtc = Simdi;
        await _depo.KaydetAsync(k, ct);
        await DenetleAsync(olay, k.KullaniciAdi, false, yeniKilit is null ? neden : neden + " → kilitlendi", ip, ct: ct);
        // The call that triggers the lock returns "Kilitli" with the new end time instead of the
        // caller's error code.
        return yeniKilit is null ? new CalsalorGirisSonucu(false, hata) : new CalsalorGirisSonucu(false, "Kilitli", KilitBitisUtc: yeniKilit);
    }

    // ---------- Çok adımlı giriş ----------

    /// <summary>
    /// Girişin ikinci adımı: damga kullanıcının şimdiki damgasıyla tutmalı. Hatalı kodlar giriş ile aynı sayaçta birikir ve eşikte hesap kilitlenir.
    /// </summary>
    public async Task<CalsalorGirisSonucu> IkinciAdimAsync(string kullaniciAdi, string damga, string kod, ICalsalorIkinciAdim adim, string? ip, CancellationToken ct = default)
    {
        CalsalorKullanici? k = await _depo.BulAsync(kullaniciAdi, ct);
        // A missing account, an inactive account and a stale stamp all give the same
        // "JetonGecersiz" result and do not touch the failure counter.
        if (k == null || !k.AktifMi || !CalsalorSifirlamaJetonu.DamgaUyarMi(k, damga))
        {
            await DenetleAsync("LOGIN_2FA", kullaniciAdi, false, "Geçersiz bilet", ip, ct: ct);
            return new CalsalorGirisSonucu(false, "JetonGecersiz");
        }
        // The lock is checked after the ticket, so a valid ticket on a locked account is refused
        // before the code is tried.
        if (k.KilitBitisUtc is { } kilit && kilit > Simdi)
        {
            await DenetleAsync("LOGIN_2FA", k.KullaniciAdi, false, $"Kilitli ({kilit:O})", ip, ct: ct);
            return new CalsalorGirisSonucu(false, "Kilitli", KilitBitisUtc: kilit);
        }

        kod = (kod ?? string.Empty).Trim();
        // An empty or whitespace-only code counts as a failure without calling the second-step
        // verifier.
        bool tamam = kod.Length > 0 && await adim.DogrulaAsync(k, kod, ct);
        if (!tamam)
            return await HataliDenemeAsync(k, "LOGIN_2FA", "Hatalı kod", "KodHatali", ip, ct);

        // Success mirrors password login: the counter and lock are cleared and the login time is
        // recorded.
        k.HataliGirisSayisi = 0;
        k.KilitBitisUtc = null;
        k.SonGirisUtc = Simdi;
        await _depo.KaydetAsync(k, ct);
        await DenetleAsync("LOGIN_2FA", k.KullaniciAdi, true, string.Empty, ip, ct: ct);
        return new CalsalorGirisSonucu(true, Kullanici: k);
    }

    // ---------- İddia üretimi ----------

    public ClaimsPrincipal PrincipalOlustur(CalsalorKullanici k, string kimlikSemasi)
    {
        // The user name serves as both Name and NameIdentifier, and the "calsalor:damga" claim
        // carries the stamp that OturumGecerliMiAsync compares later.
        var iddialar = new List<Claim>
        {
            new(ClaimTypes.Name, k.KullaniciAdi),
            new(ClaimTypes.NameIdentifier, k.KullaniciAdi),
            new("calsalor:damga", CalsalorSifirlamaJetonu.Damga(k))
        };
        if (!string.IsNullOrWhiteSpace(k.AdSoyad)) iddialar.Add(new Claim(ClaimTypes.GivenName, k.AdSoyad));
        if (!string.IsNullOrWhiteSpace(k.Eposta)) iddialar.Add(new Claim(ClaimTypes.Email, k.Eposta));
        // This flag claim is present only when a password change is required; its absence means no
        // change is required.
        if (k.ParolaDegismeli) iddialar.Add(new Claim("calsalor:parola-degismeli", "1"));
        iddialar.AddRange(k.Roller.Select(r => new Claim(ClaimTypes.Role, r)));
        iddialar.AddRange(k.Gruplar.Select(g => new Claim("calsalor:grup", g)));
        // The authentication type is set to the given scheme, which makes the identity count as
        // authenticated.
        return new ClaimsPrincipal(new ClaimsIdentity(iddialar, kimlikSemasi));
    }

    /// <summary>Oturum iddiasının damgası hâlâ geçerli mi? Parola değiştiyse ya da hesap pasifse false döner.</summary>
    public async Task<bool> OturumGecerliMiAsync(ClaimsPrincipal p, CancellationToken ct = default)
    {
        string? ad = p.Identity?.Name;
        // A principal with no name, such as an anonymous one, is treated as an invalid session
        // without a store lookup.
        if (string.IsNullOrWhiteSpace(ad)) return false;
        CalsalorKullanici? k = await _depo.BulAsync(ad, ct);
        if (k == null || !k.AktifMi) return false;
        // A principal that lacks the stamp claim is rejected even when the account is active.
        string? damga = p.FindFirst("calsalor:damga")?.Value;
        return damga != null && CalsalorSifirlamaJetonu.DamgaUyarMi(k, damga);
    }

    // ---------- Parola ----------

    public async Task<CalsalorKimlikSonuc> ParolaDegistirAsync(string kullaniciAdi, string mevcut, string yeni, string yeniTekrar, CancellationToken ct = default)
    {
        CalsalorKullanici? k = await _depo.BulAsync(kullaniciAdi, ct);
        if (k == null) return CalsalorKimlikSonuc.Hata("KullaniciYok");
        // Demo accounts cannot change their own password, which keeps it equal to the account name
        // that seeding restores.
        if (CalsalorKimlikSecenekleri.DemoHesabiMi(k.KullaniciAdi)) return CalsalorKimlikSonuc.Hata("DemoHesabi");
        // A wrong current password returns an error here without raising the lockout counter,
        // unlike login.
        if (!ParolaDogruMu(k, mevcut)) return CalsalorKimlikSonuc.Hata("MevcutParolaYanlis");

        CalsalorKimlikSonuc sonuc = YeniParolaDenetle(k, yeni, yeniTekrar);
        if (!sonuc.Basarili) return sonuc;

        // A self-chosen password clears any required-change flag, and through ParolaAta it also
        // clears the lock and the counter.
        ParolaAta(k, yeni, degismeli: false);
        await _depo.KaydetAsync(k, ct);
        await DenetleAsync("PASSWORD", k.KullaniciAdi, true, "Kendi değiştirdi", ct: ct);
        return CalsalorKimlikSonuc.Tamam;
    }

    /// <summary>Sıfırlama bağlantısını e-postayla yollayan akış ucu. Hesap ne olursa olsun aynı sonuç döner: yanıttan "kullanıcı var" anlaşılamasın; boş form için aynısı.</summary>
    public Task SifremiUnuttumAsync(string kimlik, string? ip, Func<string, string> baglantiUret, CancellationToken ct = default)
        => SifremiUnuttumAsync(kimlik, CalsalorSifirlamaKanali.Eposta, ip, baglantiUret, ct);

    /// <summary>
    /// Returns the same way in every case so the caller learns nothing about the account; outcomes
    /// appear only in the audit log.
    /// </summary>
    public async Task SifremiUnuttumAsync(string kimlik, CalsalorSifirlamaKanali kanal, string? ip, Func<string, string> baglantiUret, CancellationToken ct = default)
    {
        if (kanal == CalsalorSifirlamaKanali.Eposta ? _eposta == null : _mesaj == null) return;   // kurulmamış kanal denetlenmez, e-posta spam'ına konu olmaz
        kimlik = (kimlik ?? string.Empty).Trim();
        // An empty identifier returns without an audit entry and without using the rate limit.
        if (kimlik.Length == 0) return;

        // The non-short-circuit | evaluates both limits, so the IP bucket still records the
        // request when the account bucket is already full; without an IP every request shares the
        // "ip:?" bucket.
        if (!IstekSiniriIcinde("h:" + kimlik) | !IstekSiniriIcinde("ip:" + (ip ?? "?")))
        {
            await DenetleAsync("RESET_REQUEST", kimlik, false, "Hız sınırı", ip, ct: ct);
            return;
        }

        // An identifier containing '@' is looked up by e-mail, and any other identifier by user
        // name.
        CalsalorKullanici? k = kimlik.Contains('@') ? await _depo.EpostaIleBulAsync(kimlik, ct) : await _depo.BulAsync(kimlik, ct);
        string? telefon = CalsalorTelefon.Normallestir(k?.Telefon);
        bool hedefYok = kanal == CalsalorSifirlamaKanali.Eposta ? string.IsNullOrWhiteSpace(k?.Eposta) : telefon.Length == 0;
        // Each refusal is audited under the identifier as typed; the reason is picked in this
        // order: unknown, demo, inactive, then no e-mail or phone for the chosen channel.
        if (k is null || !k.AktifMi || hedefYok || CalsalorKimlikSecenekleri.DemoHesabiMi(k.KullaniciAdi))
        {
            string nedeni = k is null ? "Bilinmeyen hesap" : CalsalorKimlikSecenekleri.DemoHesabiMi(k.KullaniciAdi) ? "Demo hesabı" : (!k.AktifMi ? "Pasif hesap" : (kanal == CalsalorSifirlamaKanali.Eposta ? "E-postasız hesap" : "Telefonsuz hesap"));
            await DenetleAsync("RESET_REQUEST", kimlik, false, $"{nedeni} ({kanal})", ip, ct: ct);
            return;
        }

        // The token is turned into a link by the caller's function, and the brand name is then
        // derived from the options, the brands and that link.
        string? baglanti = baglantiUret(_jeton.Uret(k)), uygulama = CalsalorKimlikMarkasi.EpostaAdi(_secenekler, _markalar, baglanti);
        // The send delegates use CancellationToken.None, so cancelling the HTTP request does not
        // abort a send that has already started.
        Func<Task> gonder = kanal == CalsalorSifirlamaKanali.Eposta
            ? () => _eposta!.GonderAsync(CalsalorKimlikEpostalari.Sifirlama(_secenekler, k, baglanti, uygulama), CancellationToken.None)
            : () => _mesaj!.GonderAsync(telefon!, CalsalorKimlikEpostalari.SifirlamaMesaji(_secenekler, k, baglanti, uygulama), CancellationToken.None);
        // İstek GÖREV olarak gider: gönderim gecikmesi yanıt süresine sızmasın. Teslim durumu yalnız denetime yazılır.
        string kanalAdi = kanal == CalsalorSifirlamaKanali.Eposta ? "E-posta" : "WhatsApp";
        // Sending runs on the thread pool without being awaited, and the caught exception keeps a
        // failed send from surfacing as an unobserved fault; SonGonderim exposes the most recent
        // send so it can be awaited.
        SonGonderim = Task.Run(async () =>
        {
            try { await gonder(); await DenetleAsync("RESET_REQUEST", k.KullaniciAdi, true, kanalAdi + " gönderildi", ip, ct: CancellationToken.None); }
            catch (Exception x) { await DenetleAsync("RESET_REQUEST", k.KullaniciAdi, false, $"{kanalAdi} gönderilemedi: {x.GetType().Name}: {x.Message}", ip, ct: CancellationToken.None); }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Only checks the token and does not change the account, so a reset page can call it before
    /// showing its form.
    /// </summary>
    public async Task<bool> JetonGecerliMiAsync(string jeton, CancellationToken ct = default)
        => await JetondanKullaniciAsync(jeton, ct) is not null;

    public async Task<CalsalorKimlikSonuc> SifirlaAsync(string jeton, string yeni, string yeniTekrar, string? ip, CancellationToken ct = default)
    {
        // Decode failure, a missing or inactive account, and a stamp mismatch all land here with
        // the same error and with "?" as the audited name.
        CalsalorKullanici? k = await JetondanKullaniciAsync(jeton, ct);
        if (k == null)
        {
            await DenetleAsync("RESET_DONE", "?", false, "Geçersiz/süresi dolmuş/kullanılmış jeton", ip, ct: ct);
            return CalsalorKimlikSonuc.Hata("JetonGecersiz");
        }
        // The new password must match its repeat, satisfy the policy and differ from the current
        // password, in that order.
        CalsalorKimlikSonuc sonuc = YeniParolaDenetle(k, yeni, yeniTekrar);
        if (!sonuc.Basarili) return sonuc;

        // A reset also clears the lock and the failure counter, so a locked user can regain access
        // through a reset link.
        ParolaAta(k, yeni, degismeli: false);
        await _depo.KaydetAsync(k, ct);
        await DenetleAsync("RESET_DONE", k.KullaniciAdi, true, "Sıfırlama bağlantısıyla sıfırlandı", ip, ct: ct);
        return CalsalorKimlikSonuc.Tamam;
    }

    /// <summary>Yönetici sıfırlaması: mevcut parola sorulmaz; degismeli ise ilk girişte değiştirme zorlanır.</summary>
    public async Task<CalsalorKimlikSonuc> YoneticiSifirlaAsync(string hedef, string yeni, bool degismeli, string? yapan, CancellationToken ct = default)
    {
        // Unlike the self-service paths, there is no demo-account refusal, no repeat-match check
        // and no same-password check here; only the policy applies.
        CalsalorKullanici? k = await _depo.BulAsync(hedef, ct);
        if (k == null) return CalsalorKimlikSonuc.Hata("KullaniciYok");
        IReadOnlyList<string> ihlaller = _politika.Ihlaller(yeni);
        if (ihlaller.Count > 0) return new CalsalorKimlikSonuc(false, ihlaller);

        // When degismeli is true, PrincipalOlustur adds the "calsalor:parola-degismeli" claim on
        // the user's next login.
        ParolaAta(k, yeni, degismeli);
        await _depo.KaydetAsync(k, ct);
        await DenetleAsync("ADMIN_RESET", k.KullaniciAdi, true, $"ParolaDegismeli={degismeli}", yapan: yapan, ct: ct);
        return CalsalorKimlikSonuc.Tamam;
    }

    /// <summary>
    /// Clears the lock and counter at once, without waiting for KilitBitisUtc to pass.
    /// </summary>
    public async Task<CalsalorKimlikSonuc> KilidiAcAsync(string hedef, string? yapan, CancellationToken ct = default)
    {
        CalsalorKullanici? k = await _depo.BulAsync(hedef, ct);
        if (k == null) return CalsalorKimlikSonuc.Hata("KullaniciYok");
        k.KilitBitisUtc = null;
        k.HataliGirisSayisi = 0;
        k.DegisiklikUtc = Simdi;
        await _depo.KaydetAsync(k, ct);
        await DenetleAsync("UNLOCK", k.KullaniciAdi, true, string.Empty, yapan: yapan, ct: ct);
        return CalsalorKimlikSonuc.Tamam;
    }

    // ---------- Kullanıcı yönetimi ----------

    /// <summary>Yeni kayıt veya mevcut kaydın rol/grup/etkinlik/kaynak güncellemesi. Yeni kayıt verilen ilk parolayla doğar ve ilk girişte değiştirmeye zorlanır.</summary>
    public async Task<CalsalorKimlikSonuc> KaydetAsync(CalsalorKullanici girdi, bool yeni, string? ilkParola, string? yapan, CancellationToken ct = default)
    {
        // The trimmed name is used both for the lookup and as the key of a new account.
        string ad = girdi.KullaniciAdi.Trim();
        if (ad.Length == 0) return CalsalorKimlikSonuc.Hata("KullaniciYok");
        CalsalorKullanici? mevcut = await _depo.BulAsync(ad, ct);

        CalsalorKullanici hedef;
        if (yeni)
        {
            // Creating over an existing name is refused rather than turned into an update.
            if (mevcut != null) return CalsalorKimlikSonuc.Hata("KullaniciVar");
            IReadOnlyList<string> ihlaller = _politika.Ihlaller(ilkParola);
            if (ihlaller.Count > 0) return new CalsalorKimlikSonuc(false, ihlaller);
            // New accounts start with a required password change; roles, groups and other fields
            // are copied below like an update.
            hedef = new CalsalorKullanici { KullaniciAdi = ad, ParolaOzeti = _ozet.Ozetle(ilkParola!), ParolaDegismeli = true };
        }
        else
        {
            if (mevcut == null) return CalsalorKimlikSonuc.Hata("KullaniciYok");
            // The guard applies only when an active admin would lose the admin role or be
            // deactivated; role changes between non-admin roles skip the count.
            bool sonYonetici = mevcut.RolVarMi(_secenekler.YoneticiRolu) && mevcut.AktifMi && (!girdi.RolVarMi(_secenekler.YoneticiRolu) || !girdi.AktifMi);
            // The count includes the account being edited, because the store still holds its old
            // state; with two active admins, demoting one sees 2 and is allowed, while demoting
            // the last sees 1 and is refused.
            if (sonYonetici && await AktifYoneticiSayisiAsync(ct) <= 1) return CalsalorKimlikSonuc.Hata("SonYonetici");
            hedef = mevcut;
        }

        // An update never touches the password hash, lock or counters; only the profile,
        // membership and active fields are copied.
        hedef.AdSoyad = girdi.AdSoyad.Trim();
        hedef.Eposta = girdi.Eposta.Trim();
        hedef.Telefon = girdi.Telefon.Trim();
        // Roles and resources are deduplicated case-insensitively but not trimmed, while groups
        // are trimmed and blank entries are dropped before deduplication.
        hedef.Roller = girdi.Roller.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        hedef.Gruplar = girdi.Gruplar.Select(g => g.Trim()).Where(g => g.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        hedef.Kaynaklar = girdi.Kaynaklar.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        hedef.AktifMi = girdi.AktifMi;
        hedef.DegisiklikUtc = Simdi;
        await _depo.KaydetAsync(hedef, ct);
        await DenetleAsync("USER_SAVE", hedef.KullaniciAdi, true, $"{(yeni ? "Yeni" : "Güncellendi")}; roller={string.Join(',', hedef.Roller)}; aktif={hedef.AktifMi}", yapan: yapan, ct: ct);
        return CalsalorKimlikSonuc.Tamam;
    }

    public async Task<CalsalorKimlikSonuc> SilAsync(string hedef, string? yapan, CancellationToken ct = default)
    {
        CalsalorKullanici? k = await _depo.BulAsync(hedef, ct);
        if (k == null) return CalsalorKimlikSonuc.Hata("KullaniciYok");
        // Deleting an active admin goes through the same last-admin count as demotion in
        // KaydetAsync; inactive admins can always be deleted.
        if (k.RolVarMi(_secenekler.YoneticiRolu) && k.AktifMi && await AktifYoneticiSayisiAsync(ct) <= 1)
            return CalsalorKimlikSonuc.Hata("SonYonetici");
        await _depo.SilAsync(k.KullaniciAdi, ct);
        await DenetleAsync("USER_DELETE", k.KullaniciAdi, true, string.Empty, yapan: yapan, ct: ct);
        return CalsalorKimlikSonuc.Tamam;
    }

    /// <summary>
    /// The admin role grants every resource; other users need the resource in their list, compared
    /// case-insensitively.
    /// </summary>
    public bool KaynagaErisebilirMi(CalsalorKullanici k, string kaynak)
        => k.RolVarMi(_secenekler.YoneticiRolu) || k.Kaynaklar.Contains(kaynak, StringComparer.OrdinalIgnoreCase);

    // ---------- Yardımcılar ----------

    private bool ParolaDogruMu(CalsalorKullanici k, string parola)
        => !string.IsNullOrEmpty(parola) && !string.IsNullOrEmpty(k.ParolaOzeti) && _ozet.Dogrula(k.ParolaOzeti, parola) != CalsalorParolaDogrulama.Hatali;

    private CalsalorKimlikSonuc YeniParolaDenetle(CalsalorKullanici k, string yeni, string tekrar)
    {
        // The ordinal comparison makes a repeat that differs only in letter case a mismatch.
        if (!string.Equals(yeni, tekrar, StringComparison.Ordinal)) return CalsalorKimlikSonuc.Hata("ParolalarUyusmuyor");
        IReadOnlyList<string> ihlaller = _politika.Ihlaller(yeni);
        if (ihlaller.Count > 0) return new CalsalorKimlikSonuc(false, ihlaller);
        // The current hash is verified against the new password, so reusing the current password
        // is rejected even though only the hash is stored.
        if (ParolaDogruMu(k, yeni)) return CalsalorKimlikSonuc.Hata("ParolaAyni");
        return CalsalorKimlikSonuc.Tamam;
    }

    /// <summary>
    /// Shared by every password-setting path; a new password always clears the failure counter and
    /// any lock.
    /// </summary>
    private void ParolaAta(CalsalorKullanici k, string yeni, bool degismeli)
    {
        k.ParolaOzeti = _ozet.Ozetle(yeni);
        k.ParolaDegismeli = degismeli;
        k.HataliGirisSayisi = 0;
        k.KilitBitisUtc = null;
        k.DegisiklikUtc = Simdi;
    }

    /// <summary>Geçerli jetonun sahibi — jetondaki damga kullanıcının şimdiki damgasıyla birebir tutmalı.</summary>
    private async Task<CalsalorKullanici?> JetondanKullaniciAsync(string jeton, CancellationToken ct)
    {
        (string kullanici, string damga)? icerik = _jeton.Coz(jeton);
        if (icerik == null) return null;
        CalsalorKullanici? k = await _depo.BulAsync(icerik.Value.kullanici, ct);
        // The account must exist, be active and still have the stamp the token was issued with.
        return k != null && k.AktifMi && CalsalorSifirlamaJetonu.DamgaUyarMi(k, icerik.Value.damga) ? k : null;
    }

    private async Task<int> AktifYoneticiSayisiAsync(CancellationToken ct)
    {
        // Loads the whole user list on each call; demo accounts are excluded, so demo-admin never
        // counts as the remaining admin.
        IReadOnlyList<CalsalorKullanici> tum = await _depo.ListeleAsync(ct);
        return tum.Count(x => x.AktifMi && x.RolVarMi(_secenekler.YoneticiRolu) && !CalsalorKimlikSecenekleri.DemoHesabiMi(x.KullaniciAdi));
    }

    private bool IstekSiniriIcinde(string anahtar)
    {
        // GetOrAdd gives every caller the same queue for a key, and that queue is the lock object,
        // so each key is serialised on its own while different keys run in parallel.
        Queue<DateTimeOffset> kuyruk = _istekler.GetOrAdd(anahtar, _ => new Queue<DateTimeOffset>());
        lock (kuyruk)
        {
            // Sliding window: times older than now minus the window are dropped first; with a
            // limit of 3, a fourth request inside the window is refused and not recorded, so
            // refusals do not extend the block.
            DateTimeOffset sinir = Simdi - _secenekler.SifirlamaIstekPenceresi;
            while (kuyruk.Count > 0 && kuyruk.Peek() < sinir) kuyruk.Dequeue();
            if (kuyruk.Count >= _secenekler.SifirlamaIstekSiniri) return false;
            kuyruk.Enqueue(Simdi);
            return true;
        }
    }

    // ---------- İlk kurulum / standart hesaplar ----------

    /// <summary>Deponun ilk kullanımda nasıl doldurulacağı: en az bir yönetici + (açık ise) demo hesaplar.</summary>
    public async Task StandartHesaplariHazirlaAsync(CancellationToken ct = default)
    {
        // Can run on each startup: each step checks the stored state before writing.
        CalsalorKimlikSecenekleri s = _secenekler;

        // Hiç aktif yönetici yoksa ve yönetici hesabı da yoksa ilk yönetici kurulur.
        if (await AktifYoneticiSayisiAsync(ct) == 0 && await _depo.BulAsync(s.YoneticiKullaniciAdi, ct) is null)
        {
            // A random default is 24 bytes in base64 (32 characters) plus "aA1!", which adds an
            // uppercase letter, a lowercase letter, a digit and a symbol; only its hash is stored
            // and the account must change it on first login.
            string parola = string.IsNullOrWhiteSpace(s.IlkYoneticiParolasi)
                ? Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)) + "aA1!"
                : s.IlkYoneticiParolasi;
            // An admin created here is active through the model defaults, since AktifMi is not set
            // explicitly.
            await _depo.KaydetAsync(new CalsalorKullanici
            {
                KullaniciAdi = s.YoneticiKullaniciAdi,
                AdSoyad = "Yönetici",
                Eposta = s.YoneticiEposta?.Trim() ?? string.Empty,
                ParolaOzeti = _ozet.Ozetle(parola),
                Roller = new List<string> { s.YoneticiRolu },
                ParolaDegismeli = true,
                DegisiklikUtc = Simdi
            }, ct);
            await DenetleAsync("USER_SAVE", s.YoneticiKullaniciAdi, true, string.IsNullOrWhiteSpace(s.IlkYoneticiParolasi) ? "İlk yönetici oluşturuldu (rastgele parola)" : "İlk yönetici oluşturuldu (yapılandırılmış ilk parola)", yapan: "sistem", ct: ct);
        }

        // Yönetici hesabının e-postası boşsa yapılandırılmış adres yazılır; dolu adrese dokunulmaz.
        if (!string.IsNullOrWhiteSpace(s.YoneticiEposta) && await _depo.BulAsync(s.YoneticiKullaniciAdi, ct) is { } yonetici && string.IsNullOrWhiteSpace(yonetici.Eposta))
        {
            // Runs after creation, so it also covers an admin account that existed before an
            // address was configured.
            yonetici.Eposta = s.YoneticiEposta.Trim();
            yonetici.DegisiklikUtc = Simdi;
            await _depo.KaydetAsync(yonetici, ct);
            await DenetleAsync("USER_SAVE", yonetici.KullaniciAdi, true, "Yönetici e-postası varsayılana ayarlandı", yapan: "sistem", ct: ct);
        }

        // The first configured role other than the admin role, compared case-insensitively; null
        // when no such role exists, which leaves demo-user with no roles unless demo roles are
        // configured.
        string? kullaniciRolu = s.Roller.FirstOrDefault(r => !string.Equals(r, s.YoneticiRolu, StringComparison.OrdinalIgnoreCase));

        // Demo hesaplarının rolleri yapılandırmadan, yoksa yönetici rolünden / ilk yönetici dışı rolden alınır.
        foreach ((string ad, List<string> roller) in new[] { ("demo-admin", s.DemoYoneticiRolleri ?? new List<string> { s.YoneticiRolu }), ("demo-user", s.DemoKullaniciRolleri ?? (kullaniciRolu != null ? new List<string> { kullaniciRolu } : new List<string>())) })
        {
            CalsalorKullanici? k = await _depo.BulAsync(ad, ct);
            // Demo accounts that already exist are kept but deactivated, and missing ones are not
            // created while demo is off.
            if (!s.DemoAcik)
            {
                // Demo kapalıyken var olan demo hesapları pasifleştirilir.
                if (k is { AktifMi: true }) { k.AktifMi = false; k.DegisiklikUtc = Simdi; await _depo.KaydetAsync(k, ct); }
                continue;
            }
            // Missing demo accounts are created here; existing ones keep their record and are
            // brought back to the fixed state below.
            k ??= new CalsalorKullanici { KullaniciAdi = ad, AdSoyad = ad == "demo-admin" ? "Demo Yönetici" : "Demo Kullanıcı" };
            // Demo parolası hesap adıdır; değişmişse geri alınır.
            if (!ParolaDogruMu(k, ad)) k.ParolaOzeti = _ozet.Ozetle(ad);
            k.Roller = new List<string>(roller);
            k.AktifMi = true;
            k.ParolaDegismeli = false;
            // Demo hesaplarına sıfırlama için e-posta/telefon verilmez.
            k.Eposta = string.Empty;
            // With no e-mail or phone, the reset flow also finds no target for these accounts,
            // alongside its demo-account check.
            k.Telefon = string.Empty;
            k.DegisiklikUtc = Simdi;
            await _depo.KaydetAsync(k, ct);
        }
    }

    /// <summary>
    /// When no audit sink is registered this returns a completed task, so every caller can await it
    /// in all cases.
    /// </summary>
    private Task DenetleAsync(string tur, string ad, bool basarili, string ayrinti, string? ip = null, string? yapan = null, CancellationToken ct = default)
        => _denetim?.YazAsync(new CalsalorKimlikOlayi(Simdi, tur, ad, basarili, ayrinti, ip, yapan), ct) ?? Task.CompletedTask;
}
