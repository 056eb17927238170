namespace Calsalor.Blazor;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Arama-portu bileşenlerinin paylaştığı <b>cancel-on-new koşucusu</b>: bekletme dolmadan istek
/// atılmaz, yeni atış eskisini iptal eder, yalnız sonuncunun sonucu geçerli sayılır. Bekletme
/// işlevi yapıcıdan verilebilir (varsayılan <see cref="Task.Delay(TimeSpan,CancellationToken)"/>),
/// böylece birim-testler beklemeden çalışır.
/// </summary>
public sealed class CalsalorAramaKosucusu<TItem> : IDisposable
{
    private readonly Func<TimeSpan, CancellationToken, Task> _gecikme;
    private CancellationTokenSource? _cts;
    private int _nesil;

    public CalsalorAramaKosucusu(Func<TimeSpan, CancellationToken, Task>? gecikme = null)
        => _gecikme = gecikme ?? ((t, ct) => Task.Delay(t, ct));

    /// <summary>Geri dönüş: <c>(Gecerli, Items)</c> — iptal edilmiş/eski koşunun sonucu
    /// <c>Gecerli=false</c> ve boş liste olarak döner.</summary>
    public async Task<(bool Gecerli, IReadOnlyList<TItem> Items)> AraAsync(string? metin,
        int beklemeMs, Func<string?, CancellationToken, Task<IReadOnlyList<TItem>>> ara)
    {
        ArgumentNullException.ThrowIfNull(ara);

        // Cancelling the previous token makes its pending delay or search throw, so only the
        // newest call can produce a valid result.
        _cts?.Cancel();
        // The local copy is needed because _cts may be replaced by a newer call while this one
        // awaits.
        CancellationTokenSource cts = _cts = new();
        // The generation number catches a superseded run whose search ignored the token and
        // finished anyway.
        int nesil = ++_nesil;
        try
        {
            // Zero or negative waits skip the delay and search at once.
            if (beklemeMs > 0)
                await _gecikme(TimeSpan.FromMilliseconds(beklemeMs), cts.Token);
            cts.Token.ThrowIfCancellationRequested();

            // The search receives the normalized text, so blank input arrives as null, meaning no
            // filter.
            IReadOnlyList<TItem>? sonuc = await ara(CalsalorLookupArama.Normallestir(metin), cts.Token);
            // A null search result counts as an empty list, not as a failure.
            return nesil != _nesil || cts.IsCancellationRequested
                ? (false, Array.Empty<TItem>())
                : (true, sonuc ?? Array.Empty<TItem>());
        }
        catch (OperationCanceledException)
        {
            return (false, Array.Empty<TItem>());
        }
    }

    /// <summary>Bekleyen/koşan işi iptal eder.</summary>
    public void Iptal()
    {
        // Bumping the generation invalidates a running search even when it does not observe
        // cancellation.
        _nesil++;
        _cts?.Cancel();
    }

    public void Dispose()
    {
        Iptal();
        // Disposal happens after cancellation so any awaiting run has already been signalled.
        _cts?.Dispose();
        _cts = null;
    }
}
