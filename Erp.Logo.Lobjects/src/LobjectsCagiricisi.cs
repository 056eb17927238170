using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace Erp.Logo.Lobjects;

#if false
/// <summary>
/// LObjects worker'ı üzerinden yapılan LOGO işlem çağrılarının yüzeyi.
/// </summary>
public interface ILobjectsCagirici
{
    Task<JsonElement> CagirAsync(LogoBaglantiAyari a, string metod, object? prm, CancellationToken ct = default);
}
#endif

/// <summary>
/// LObjects worker yaşamı. Aynı bağlantı parmak izi (sunucu, kimlik, firma, dönem, worker yolu) için tek bir
/// worker süreci kullanılır. Worker; azami ömür, azami çağrı sayısı veya boşta kalma süresi aşıldığında,
/// ya da bağlantı bilgisi değiştiğinde kapatılır ve gerektiğinde yeniden açılır. Çağrılar sırayla işlenir.
/// </summary>
public sealed class LobjectsOturumYoneticisi : ILobjectsCagirici, IAsyncDisposable
{
    /// <summary>
    /// Worker ages are compared to the UTC start time, so a worker older than 240 minutes is
    /// replaced at its next call even when it is busy all the time.
    /// </summary>
    public static readonly TimeSpan AzamiOmur = TimeSpan.FromMinutes(240);
    /// <summary>
    /// The idle check runs every 30 seconds, so a worker can stay open for up to about 3.5 minutes
    /// after its last call.
    /// </summary>
    public static readonly TimeSpan BostaKapanma = TimeSpan.FromMinutes(3);
    /// <summary>Bir worker'ın yenilenmeden önce karşılayacağı azami çağrı sayısı.</summary>
    public const int AzamiCagri = 200;

    private readonly ILogoYazmaLisansi _lisans;
    private readonly ILogger<LobjectsOturumYoneticisi> _log;
    private readonly Func<LogoBaglantiAyari, CancellationToken, Task<LobjectsWorker>> _workerAc;
    private readonly SemaphoreSlim _kilit = new(1, 1);
    private readonly Timer _bostaZamanlayici;

    private LobjectsWorker? _worker;
    private string? _iz;
    private DateTime _sonKullanim = DateTime.UtcNow;

    public LobjectsOturumYoneticisi(
        ILogoYazmaLisansi lisans, ILogger<LobjectsOturumYoneticisi> log, LobjectsSecenekleri secenekler)
        : this(lisans, log, (a, ct) => VarsayilanAc(a, log, secenekler.UygulamaKodu, ct)) { }

    // Testler gerçek process bağımlılığı olmadan aynı yaşam döngüsünü denetleyebilsin diye.
    public LobjectsOturumYoneticisi(
        ILogoYazmaLisansi lisans, ILogger<LobjectsOturumYoneticisi> log,
        Func<LogoBaglantiAyari, CancellationToken, Task<LobjectsWorker>> workerAc)
    {
        _lisans = lisans;
        _log = log;
        _workerAc = workerAc;
        // The timer callback drops the returned task on purpose; BostaKapatAsync catches and logs
        // its own failures, so nothing escapes on the timer thread.
        _bostaZamanlayici = new Timer(_ => _ = BostaKapatAsync(), null,
            TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    private static async Task<LobjectsWorker> VarsayilanAc(LogoBaglantiAyari a, ILogger log, string? kod, CancellationToken ct)
    {
        var w = await LobjectsWorker.BaslatAsync(LobjectsWorker.YolCoz(a), ct, m => log.LogInformation("{Mesaj}", m), kod);
        // If login fails, the process that was just started is disposed before the error is
        // rethrown, so no unlogged-in worker is left running.
        try { await w.GirisAsync(a, ct); return w; }
        catch { await w.DisposeAsync(); throw; }
    }

    /// <summary>Metot adının son parçası okuma işlemi değilse (ve tanılama metodu değilse) yazma sayılır.</summary>
    public static bool YazmaMi(string metod)
    {
        // The diagnostics method ends in "inspect", which would otherwise count as a write and
        // need a licence.
        if (metod == "lobjects.diag.inspect") return false;
        // With no dot, LastIndexOf gives -1, so the whole name is checked. Any suffix not in this
        // list is a write, including unknown methods.
        return metod.Substring(metod.LastIndexOf('.') + 1) is not
            ("get" or "query" or "list_firms" or "list_periods" or "ping" or "diff" or "preview");
    }

    /// <summary>
    /// Worker'ı bağlayan bağlantı bilgilerinin parmak izi. Sunucu/kullanıcı/parola, firma, dönem veya worker yolu
    /// değiştiğinde iz de değişir ve worker yeniden açılır; parola düz metin olarak tutulmaz.
    /// </summary>
    public static string ParmakIzi(LogoBaglantiAyari a)
    {
        // The unit separator keeps fields apart, so "ab"+"c" and "a"+"bc" give different
        // fingerprints. Firm and period use the invariant culture so the hash does not depend on
        // locale.
        var p = string.Join("\u001f",
            a.SqlSunucu, a.SqlVeritabani, a.SqlWindowsAuth, a.SqlKullanici, a.SqlParola,
            a.LogoKullanici, a.LogoParola, a.Firma.ToString(System.Globalization.CultureInfo.InvariantCulture),
            a.Donem.ToString(System.Globalization.CultureInfo.InvariantCulture), a.LoginUzantisi,
            LobjectsWorker.YolCoz(a));
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(p)));
    }

    public async Task<JsonElement> CagirAsync(LogoBaglantiAyari a, string metod, object? prm, CancellationToken ct = default)
    {
        // The licence is checked before the semaphore, so a call without a licence fails at once
        // and does not wait behind other calls.
        if (YazmaMi(metod))
        {
            // Lisans kontrolü, eşzamanlılıktan önce.
            var (yazabilir, neden) = await _lisans.DenetleAsync(ct);
            if (!yazabilir)
                throw new LobjectsHatasi(0, neden ?? "Yazma için LOGO Lisans Dosyası gerekli. Önce orm/cas doctor kullanın; lisans veya anahtar otomatik ayarlanmaz.");
        }

        await _kilit.WaitAsync(ct);
        try
        {
            var w = await HazirlaAsync(a, ct);
            // The last-use time is set before the call, so a long call that is still running is
            // kept open by the lock, not by this timestamp.
            _sonKullanim = DateTime.UtcNow;
            // Yalnız worker çökmesi/aktarım hatasında worker yenilenir;
            // LOGO'nun uygulama düzeyi yanıtları kasıtlı olarak tekrar gönderilmez.
            try { return await w.CagirAsync(metod, prm, ct); }
            catch (LobjectsHatasi ex) when (ex.WorkerYenilenmeli)
            {
                // The worker is dropped only for transport, session or draining errors. The error
                // is still rethrown, and the call is never retried here, because a write may
                // already have been applied.
                await KapatAsync();
                throw;
            }
        }
        finally { _kilit.Release(); }
    }

    private async Task<LobjectsWorker> HazirlaAsync(LogoBaglantiAyari a, CancellationToken ct)
    {
        var iz = ParmakIzi(a);
        if (_worker is { } w) // Bayat/çöken/bağdaşmayan/eskimiş worker süreci yeniden açılır.
        {
            // A worker is replaced when it has died, when the connection settings changed, after
            // 200 calls, or after 240 minutes. Otherwise the same process is reused.
            if (!w.Canli || _iz != iz || w.CagriSayisi >= AzamiCagri || DateTime.UtcNow - w.Baslangic > AzamiOmur)
                await KapatAsync();
        }
        if (_worker is null)
        {
            _log.LogInformation("LObjects worker açılıyor (firma {Firma}, dönem {Donem})", a.Firma, a.Donem);
            _worker = await _workerAc(a, ct);
            // The fingerprint is stored only after the worker opens. If opening fails, both fields
            // stay null and the next call tries again.
            _iz = iz;
        }
        return _worker;
    }

    private async Task KapatAsync()
    {
        // The fields are cleared before disposal, so even if DisposeAsync throws, this instance is
        // never handed out again.
        var w = _worker; _worker = null; _iz = null;
        if (w is not null) await w.DisposeAsync();
    }

    private async Task BostaKapatAsync()
    {
        // This first check is done without the lock, so the timer does not take the semaphore when
        // nothing is due. It is checked again under the lock below.
        if (_worker is null || DateTime.UtcNow - _sonKullanim < BostaKapanma) return;
        // A zero timeout means a busy manager is skipped until the next tick, so the timer never
        // waits behind a running call.
        if (!await _kilit.WaitAsync(0)) return; // Çağrı sürerken ayrı kapatma yok.
        try
        {
            if (_worker is not null && DateTime.UtcNow - _sonKullanim >= BostaKapanma)
            {
                _log.LogInformation("LObjects worker boşta kapatılıyor");
                await KapatAsync();
            }
        }
        catch (Exception ex) { _log.LogWarning(ex, "LObjects worker kapatılamadı"); }
        finally { _kilit.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        // The timer is disposed first so that an idle close cannot start while, or after, the
        // final close runs.
        await _bostaZamanlayici.DisposeAsync();
        await _kilit.WaitAsync();
        try { await KapatAsync(); }
        finally { _kilit.Release(); }
    }
}

public sealed class LobjectsHatasi : Exception
{
    public const int YontemYok = -32601;
    public const int GecersizParametre = -32602;
    public const int IcHata = -32603;
    public const int OturumYok = -32001;
    public const int Bosaltiliyor = -32002;
    public const int IslemBasarisiz = -32004;
    public LobjectsHatasi(int kod, string mesaj) : base(mesaj) => Kod = kod;
    public int Kod { get; }

    /// <summary>
    /// Worker çalışması kesildi: kapalı oturum (<c>OturumYok</c>), nazik boşaltma (<c>Bosaltiliyor</c>)
    /// ve kod 0 ile dönen taşıma hatası. LOGO'nun uygulama düzeyi yanıtı (<c>IslemBasarisiz</c> vb.)
    /// listenin DIŞINDA: süreç sağlıklı, yalnız bu işlem başarısız.
    /// </summary>
    public bool WorkerYenilenmeli => Kod is Bosaltiliyor or OturumYok or 0;
}
