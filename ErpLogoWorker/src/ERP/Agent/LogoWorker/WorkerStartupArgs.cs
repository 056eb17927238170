/*
 * Turns the worker's command-line arguments into a startup record with the pipe name, worker id
 * and optional config path, and declares request records.
 */
using System.IO.Pipes;
using System.Text.Json;
using ERP.Agent.Shared.Ipc;
using ERP.Logging;

namespace ERP.Agent.LogoWorker;

/// <summary>Worker startup config — FirmaAgent argv'dan ya da config.json'dan gelir.</summary>
internal sealed record WorkerStartupArgs(string PipeName, string WorkerId, string? ConfigPath)
{
    public static WorkerStartupArgs Parse(string[] args)
    {
        string? pipe = null, workerId = null, configPath = null;
        // Stopping at Length - 1 skips a final flag that has no value after it; if a flag repeats,
        // its last value wins.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], "--pipe", StringComparison.OrdinalIgnoreCase))
                pipe = args[i + 1];
            else if (string.Equals(args[i], "--worker-id", StringComparison.OrdinalIgnoreCase))
                workerId = args[i + 1];
            else if (string.Equals(args[i], "--config", StringComparison.OrdinalIgnoreCase))
                configPath = args[i + 1];
        }

        if (string.IsNullOrWhiteSpace(pipe))
            throw new ArgumentException("--pipe arg gerekli.");

        // A missing worker id becomes the first 8 of the 32 hex digits of a new GUID.
        return new WorkerStartupArgs(
            pipe,
            workerId ?? Guid.NewGuid().ToString("N")[..8],
            configPath);
    }
}

/// <summary>
/// Provider Lobjects requests — UI'dan gelen ham JSON payload container'lari.
/// </summary>
internal sealed record ListPeriodsRequest(int FirmNumber);
internal sealed record JsonElementContainer;
