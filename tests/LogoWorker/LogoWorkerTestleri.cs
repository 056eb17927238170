/*
 * Starts the real worker executable and talks to it over a named pipe, both through LobjectsWorker
 * and with a raw LobjectsRpc client. The tests cover health and metrics calls, the error codes for
 * unknown methods, missing login and bad parameters, shutdown after a drain notice, and the exit
 * code when a required argument is missing.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using Erp.Logo;
using Erp.Logo.Lobjects;
using Xunit;

namespace BorcTakip.Tests.LogoWorker;

/// <summary>Gerçek ErpLogoWorker süreci, 008'in istemcisi üzerinden (Linux'ta boru = Unix soketi).</summary>
public class LogoWorkerTestleri
{
    /// <summary>tests/bin/{Yapılandırma}/net10.0 → ErpLogoWorker/bin/{Yapılandırma}/net10.0/ErpLogoWorker.</summary>
    internal static string WorkerYolu
    {
        get
        {
            var cikti = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // Four Parent steps climb from net10.0 past the configuration, bin and tests folders
            // to the root; the configuration and framework folder names are reused, so a Release
            // test run finds the Release worker.
            return Path.Combine(cikti.Parent!.Parent!.Parent!.Parent!.FullName, "ErpLogoWorker", "bin", cikti.Parent.Name, cikti.Name, "ErpLogoWorker");
        }
    }

    [Fact]
    public async Task Ping_metrics_ve_bilinmeyen_metod_ve_girissiz_cagri()
    {
        await using var w = await LobjectsWorker.BaslatAsync(WorkerYolu, CancellationToken.None);
        var ping = await w.CagirAsync("worker.ping", new { }, CancellationToken.None);
        Assert.True(ping.TryGetProperty("ReceivedAtUtc", out _));
        var m = await w.CagirAsync("worker.metrics", new { }, CancellationToken.None);
        Assert.Equal(1, m.GetProperty("State").GetInt32()); // Idle: bağlı, giriş yok

        // An unknown method fails with YontemYok.
        var yok = await Assert.ThrowsAsync<LobjectsHatasi>(() => w.CagirAsync("lobjects.yok", new { }, CancellationToken.None));
        Assert.Equal(LobjectsHatasi.YontemYok, yok.Kod);
        // Data methods called before a login fail with OturumYok.
        var girissiz = await Assert.ThrowsAsync<LobjectsHatasi>(() => w.CagirAsync("lobjects.list_firms", new { }, CancellationToken.None));
        Assert.Equal(LobjectsHatasi.OturumYok, girissiz.Kod);
        // Login itself is allowed without a session, so a string FirmNumber is rejected as an
        // invalid parameter instead.
        var bozuk = await Assert.ThrowsAsync<LobjectsHatasi>(() => w.CagirAsync("lobjects.login", new { FirmNumber = "x" }, CancellationToken.None));
        Assert.Equal(LobjectsHatasi.GecersizParametre, bozuk.Kod);
    }

    [Fact]
    public async Task Bosaltma_bildirimi_sonrasi_worker_cikar()
    {
        // A fresh pipe name per run keeps parallel test runs from sharing an endpoint.
        var boru = "test-lobj-" + Guid.NewGuid().ToString("N");
        // The process is started by hand so the test owns it and can check how it exits.
        using var surec = Process.Start(new ProcessStartInfo(WorkerYolu, ["--pipe", boru]) { RedirectStandardOutput = true })!;
        // Redirected output is read in the background so a full buffer cannot block the worker.
        _ = surec.StandardOutput.ReadToEndAsync();
        var istemci = new NamedPipeClientStream(".", boru, PipeDirection.InOut, PipeOptions.Asynchronous);
        await istemci.ConnectAsync(15000);
        await using var rpc = new LobjectsRpc(istemci);
        // A notification gets no reply, so the state has to be polled.
        await rpc.BildirAsync("worker.drain", CancellationToken.None);
        // Bildirim ile sonraki istek ayrı işlenir: durum Draining olana dek sorulur.
        int durum = 0;
        // Up to 50 polls, 100 ms apart, which gives about 5 s for the state to reach 3.
        for (int i = 0; i < 50 && durum != 3; i++)
        {
            if (i > 0) await Task.Delay(100);
            durum = (await rpc.CagirAsync("worker.metrics", null, TimeSpan.FromSeconds(10), CancellationToken.None)).GetProperty("State").GetInt32();
        }
        Assert.Equal(3, durum); // Draining
        // The worker has 20 s to exit on its own and must return 0.
        Assert.True(surec.WaitForExit(TimeSpan.FromSeconds(20)));
        Assert.Equal(0, surec.ExitCode);
    }

    [Fact]
    public void Eksik_arguman_cikis_kodu_2()
    {
        // Only --worker-id is passed; exit code 2 is what the test expects for the missing
        // argument. If the worker is still running after 20 s, reading ExitCode throws.
        using var surec = Process.Start(new ProcessStartInfo(WorkerYolu, ["--worker-id", "x"]) { RedirectStandardError = true })!;
        surec.WaitForExit(20000);
        Assert.Equal(2, surec.ExitCode);
    }
}
