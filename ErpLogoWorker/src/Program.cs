/*
 * Parses the worker's startup arguments, builds a generic host with configuration, console and
 * rolling-file logging, the Lobjects provider and a singleton WorkerService, then runs that worker
 * until it returns or Ctrl+C cancels it. Invalid arguments exit with code 2 before any host is
 * built. Otherwise the worker's result becomes the process exit code, and the host is stopped even
 * if the run throws.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ERP.Agent.LogoWorker;
using ERP.Logging;
using ERP.Logging.DependencyInjection;
using ERP.Logging.Sinks;
using ERP.Providers.Lobjects.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        WorkerStartupArgs startup;
        try
        {
            startup = WorkerStartupArgs.Parse(args);
        }
        catch (ArgumentException ex)
        {
            await Console.Error.WriteLineAsync($"Worker arg hatasi: {ex.Message}").ConfigureAwait(false);
            // No host or logger exists yet, so the message goes straight to stderr.
            return 2;
        }

        var builder = Host.CreateApplicationBuilder(args);

        // Tray bir --config path'i verirse onu kullan; ardindan appsettings.Local.json (opsiyonel).
        if (!string.IsNullOrWhiteSpace(startup.ConfigPath) && File.Exists(startup.ConfigPath))
        {
            // Sources added later override earlier ones, so these keys beat the defaults and
            // appsettings.Local.json beats both. A path that does not exist is skipped by the
            // check above instead of failing.
            builder.Configuration.AddJsonFile(startup.ConfigPath, optional: false, reloadOnChange: false);
        }
        builder.Configuration.AddJsonFile("appsettings.Local.json", optional: true, reloadOnChange: false);

        // Default log dir: %ProgramData%\ERP\Bridge\logs
        string logDir = builder.Configuration["Logging:WorkerDirectory"];
        if (string.IsNullOrWhiteSpace(logDir))
        {
            logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "ERP", "Bridge", "logs");
        }

        builder.Services.AddErpLogging(null, log =>
        {
            log.AddConsoleSink();
            log.AddRollingFileSink(o =>
            {
                // Receives the configured directory or the fallback computed above.
                o.DirectoryPath = logDir;
                o.FileNamePrefix = "logo-worker";
                o.UseJsonLines = false;
            });
        });

        builder.Services.AddLobjectsProvider(builder.Configuration, "Logo");
        builder.Services.AddSingleton(startup);
        builder.Services.AddSingleton<WorkerService>();

        using var host = builder.Build();
        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so cancellation reaches the worker and the
        // orderly stop still runs.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        await host.StartAsync(cts.Token).ConfigureAwait(false);

        int exitCode;
        try
        {
            var worker = host.Services.GetRequiredService<WorkerService>();
            exitCode = await worker.RunAsync(cts.Token).ConfigureAwait(false);
        }
        finally
        {
            // Runs even when RunAsync throws or is cancelled, giving hosted services up to five
            // seconds to stop.
            await host.StopAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        }

        return exitCode;
    }
}
