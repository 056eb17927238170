/*
 * Appends each e-mail log entry as a tuple to a thread-safe queue. The queue is exposed publicly
 * for reading in arrival order, and nothing is persisted.
 */
using System.Collections.Concurrent;

namespace Erp.Ajan.Calisma;

/// <summary>Bellekte tutulan e-posta defteri.</summary>
public sealed class BellekEpostaDefteri : IEpostaDefteri
{
    public ConcurrentQueue<(Guid?, string, string, string, string?)> Kayitlar { get; } = new();

    public Task YazAsync(Guid? calismaId, string alicilar, string konu, string durum, string? hata, CancellationToken ct = default)
    {
        Kayitlar.Enqueue((calismaId, alicilar, konu, durum, hata));
        return Task.CompletedTask;
    }
}
