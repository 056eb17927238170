using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;

namespace Erp.Logo.Lobjects;

/// <summary>
/// LObjects COM'unu elinde tutan <b>32-bit</b> yardımcı süreç. ERP bu süreçle
/// adlandırılmış bir boru üzerinden konuşur.
/// </summary>
public sealed class LobjectsWorker : IAsyncDisposable
{
    /// <summary>Dağıtım dizini altındaki alt klasör.</summary>
    public const string Klasor = "lobjects";

    /// <summary>Worker yürütülebilir dosyası.</summary>
    public const string ExeAdi = "ErpLogoWorker.exe";

    /// <summary>Giriş çağrısının üst sınırı.</summary>
    public static readonly TimeSpan GirisSuresi = TimeSpan.FromSeconds(30);

    /// <summary>Tek LObjects çağrısının üst sınırı.</summary>
    public static readonly TimeSpan CagriSuresi = TimeSpan.FromSeconds(60);

    private readonly Process? _surec;
    private readonly LobjectsRpc _rpc;

    /// <summary>Bu worker nesnesinin oluşturulduğu an (UTC).</summary>
    public DateTime Baslangic { get; } = DateTime.UtcNow;

    /// <summary>Toplam gönderilen LObjects RPC çağrısı.</summary>
    public int CagriSayisi { get; private set; }

    /// <summary>Boru bağlantısı kopmamış ve süreç çıkmamışsa true.</summary>
    public bool Canli => !_rpc.Koptu && (_surec is null || !_surec.HasExited);

    private LobjectsWorker(Process? surec, LobjectsRpc rpc)
    {
        _surec = surec;
        _rpc = rpc;
    }

    /// <summary>
    /// Verilen akış üzerinden, süreç olmadan kurar; gerçek kullanımda
    /// <see cref="BaslatAsync"/>.
    /// </summary>
    public static LobjectsWorker AkistanKur(Stream akis) => new(null, new LobjectsRpc(akis));

    /// <summary>
    /// Varsayılan tam yol: <c>%BaseDirectory%\lobjects\ErpLogoWorker.exe</c>.
    /// </summary>
    public static string VarsayilanYol => Path.Combine(AppContext.BaseDirectory, Klasor, ExeAdi);

    /// <summary>Ayarda worker yolu verilmişse o, yoksa <see cref="VarsayilanYol"/>.</summary>
    public static string YolCoz(LogoBaglantiAyari a)
        => string.IsNullOrWhiteSpace(a.WorkerYolu) ? VarsayilanYol : a.WorkerYolu.Trim();

    /// <summary>
    /// Worker'ı benzersiz bir <c>--pipe</c> adıyla başlatır ve o boruya bağlanır.
    /// Süreç erken kapanırsa ya da bağlantı kurulamazsa süreç sonlandırılır ve hata fırlatılır.
    /// </summary>
    public static async Task<LobjectsWorker> BaslatAsync(string exe, CancellationToken ct, Action<string>? gunluk = null,
        string uygulamaKodu = "erp")
    {
        if (!File.Exists(exe))
        {
            // Uses the same -32004 code as a failed login, so callers cannot tell the two apart by
            // code alone.
            throw new LobjectsHatasi(LobjectsHatasi.IslemBasarisiz, "LObjects worker bulunamadı: " + exe +
                ". Kurulum paketindeki 'lobjects' klasörü eksik olabilir.");
        }

        if (OperatingSystem.IsWindows())
        {
            // Registration prep runs only on Windows. On other systems the worker is started
            // without it.
            await LobjectsKayit.HazirlaAsync(ct, gunluk);
        }

        // Süreç başına benzersiz boru adı.
        var boru = uygulamaKodu + "-lobj-" + Guid.NewGuid().ToString("N");

        var psi = new ProcessStartInfo(exe)
        {
            WorkingDirectory = Path.GetDirectoryName(exe),
            UseShellExecute = false,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("--pipe");
        psi.ArgumentList.Add(boru);
        psi.ArgumentList.Add("--worker-id");
        // The worker id carries this process's id, which lets the worker be traced back to the ERP
        // process that started it.
        psi.ArgumentList.Add(uygulamaKodu + "-" + Environment.ProcessId);

        var surec = Process.Start(psi) ?? throw new LobjectsHatasi(0, "LObjects worker başlatılamadı.");
        var istemci = new NamedPipeClientStream(".", boru, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            for (var deneme = 0; ; deneme++)
            {
                // Checked before each connect attempt, so a worker that crashes at startup fails
                // in about a second instead of waiting out every retry.
                if (surec.HasExited)
                {
                    throw new LobjectsHatasi(0,
                        $"LObjects worker hemen kapandı (çıkış kodu {surec.ExitCode}). " +
                        "LOBJECTS kayıtlı mı (LOBJECTS.exe /regserver) ve worker x86 mı, denetleyin.");
                }

                try
                {
                    // Each attempt waits one second. With retries up to deneme 15, that is up to
                    // 16 attempts, about 16 seconds in total. After that the TimeoutException is
                    // no longer caught and leaves through the outer catch.
                    await istemci.ConnectAsync(1000, ct);
                    break;
                }
                catch (TimeoutException) when (deneme < 15)
                {
                    // Worker boruyu henüz açmadı; yeniden dene.
                }
            }
        }
        catch
        {
            // On any failure, including cancellation, the pipe is closed and the whole process
            // tree is killed so no orphan worker keeps COM open.
            await istemci.DisposeAsync();
            try { if (!surec.HasExited) surec.Kill(true); } catch { }
            surec.Dispose();
            throw;
        }

        return new LobjectsWorker(surec, new LobjectsRpc(istemci));
    }

    /// <summary>
    /// LObjects girişi: Logo kullanıcısı + firma/dönem + giriş uzantısı +
    /// SQL bağlantı dizesi.
    /// </summary>
    public async Task GirisAsync(LogoBaglantiAyari a, CancellationToken ct)
    {
        // Checked before the RPC so that a missing licence string fails at once and does not spend
        // up to GirisSuresi on the worker.
        if (string.IsNullOrWhiteSpace(a.LoginUzantisi))
        {
            throw new LobjectsHatasi(LobjectsHatasi.GecersizParametre, "LObjects lisansör dizesi tanımsız (appsettings Logo:LoginUzantisi).");
        }

        var cevap = await _rpc.CagirAsync("lobjects.login", new
        {
            UserName = a.LogoKullanici,
            Password = a.LogoParola,
            FirmNumber = a.Firma,
            PeriodNumber = a.Donem,
            LobjectsExtension = a.LoginUzantisi.Trim(),
            LogoSqlConnectionString = LogoSqlBaglantisi.Dize(a)
        }, GirisSuresi, ct);

        // Only a literal JSON true counts as success. A missing field or a "true" string is
        // treated as a failed login.
        if (!LobjectsJson.Bool(cevap, "Success"))
        {
            throw new LobjectsHatasi(LobjectsHatasi.IslemBasarisiz, "Logo girişi başarısız: " +
                (LobjectsJson.Str(cevap, "ErrorMessage") ?? "neden bildirilmedi"));
        }
    }

    /// <summary>Bir LObjects RPC çağrısı (<see cref="CagriSuresi"/> üst sınırıyla).</summary>
    public async Task<JsonElement> CagirAsync(string metod, object? prm, CancellationToken ct)
    {
        // Counted before the call, so failed and timed-out calls are included.
        CagriSayisi++;
        return await _rpc.CagirAsync(metod, prm, CagriSuresi, ct);
    }

    /// <summary>
    /// Worker'a kapanma bildirimi gönderir ve boruyu kapatır; süreç 10 saniyede
    /// çıkmazsa sonlandırılır.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Shutdown is sent only if the pipe is still up. Errors are swallowed so that disposal
        // always goes on to close the pipe and the process.
        try { if (!_rpc.Koptu) await _rpc.BildirAsync("worker.shutdown", CancellationToken.None); }
        catch { }
        await _rpc.DisposeAsync();

        if (_surec is null)
        {
            return;
        }

        try
        {
            // Gives the worker 10 seconds to exit on its own after the pipe closes, then kills its
            // tree.
            if (!_surec.WaitForExit(TimeSpan.FromSeconds(10))) _surec.Kill(true);
        }
        catch { }
        _surec.Dispose();
    }
}
