using System.IO.Pipes;
using Microsoft.Extensions.Logging;

namespace ERP.Agent.Shared.Ipc;

/// <summary>
/// Worker tarafi boru tasimasi: verilen adla tek istemcilik boru acar, baglanti gelince
/// <see cref="IpcSession"/> kurar, handler'lari kaydettirir ve ancak sonra okumaya baslar.
/// Windows disinda .NET adlandirilmis borulari Unix soketidir.
/// </summary>
public static class NamedPipeTransport
{
    public static async Task<(NamedPipeServerStream Pipe, IpcSession Session)> AcceptClientAsync(
        string pipeName, CancellationToken ct, ILogger logger, Action<IpcSession> register)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        ArgumentNullException.ThrowIfNull(register);

        var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        try
        {
            logger.LogDebug("Boru {Pipe} istemci bekliyor.", pipeName);
            await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
            var session = new IpcSession(pipe, logger);
            register(session);
            session.Start();
            return (pipe, session);
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
