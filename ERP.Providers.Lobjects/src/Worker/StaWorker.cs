using System.Diagnostics;
using System.Runtime.Versioning;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace ERP.Providers.Lobjects.Worker;

/// <summary>
/// LObjects COM cagrilari icin threading modeli — tek STA thread + ordered queue.
/// </summary>
/// <remarks>
/// Tum COM operasyonlari tek STA thread (<see cref="ApartmentState.STA"/>) uzerinde
/// <see cref="Channel{T}"/> tabanli FIFO kuyruk ile sirayla calistirilir.
/// <para>
/// Queue capacity default 64: kuyruk dolu ya da kapali ise Writer TryWrite false doner
/// ve is <see cref="InvalidOperationException"/> ile fail eder (fail-fast).
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
internal sealed class StaWorker : IAsyncDisposable
{
    private readonly Channel<StaWorkItem> _queue;
    private readonly Thread _thread;
    private readonly ILogger<StaWorker>? _logger;
    private readonly TaskCompletionSource _shutdownTcs;
    private int _disposed;

    /// <summary>STA worker'i baslatir. Thread.Start dondugunde hazir.</summary>
    /// <param name="name">Diagnostic name (log + thread name).</param>
    /// <param name="logger">Operasyonel log; null ise sessiz.</param>
    /// <param name="queueCapacity">Default 64. Dolu durumda yeni is TryWrite false doner.</param>
    public StaWorker(string name, ILogger<StaWorker>? logger = null, int queueCapacity = 64)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentOutOfRangeException.ThrowIfLessThan(queueCapacity, 1);

        _logger = logger;
        // Continuations run asynchronously so awaiting callers never resume inline on the STA
        // thread and stall the queue.
        _shutdownTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue = Channel.CreateBounded<StaWorkItem>(new BoundedChannelOptions(queueCapacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
        });

        Name = name;
        _thread = new Thread(RunLoop) { Name = name, IsBackground = true };
        // COM olmayan yerde (Windows disi) apartman yok; is sirasi ayni tek thread'de duz calisir.
        if (OperatingSystem.IsWindows()) _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    /// <summary>Worker name (diagnostic + log etiketi).</summary>
    public string Name { get; }

    /// <summary>
    /// STA worker'in managed thread Id'si — testlerde cross-thread affinity assert icin kullanilir.
    /// Internal: dis consumer'lar kullanmaz; sadece InternalsVisibleTo testce.
    /// </summary>
    internal int ManagedThreadId => _thread.ManagedThreadId;

    /// <summary>
    /// Is kuyrukla. Is STA thread'inde calisir; sonuc <see cref="TaskCompletionSource{TResult}"/>'a yazilir.
    /// Cancellation: <paramref name="cancellationToken"/> is STA thread'inde baslamadan once set ise
    /// is calistirilmadan iptal edilir.
    /// </summary>
    public Task<TResult> Submit<TResult>(string operationName, Func<TResult> func, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operationName);
        ArgumentNullException.ThrowIfNull(func);
        ThrowIfDisposed();

        var item = new StaWorkItem<TResult>(operationName, func, cancellationToken);
        // TryWrite never waits even though FullMode is Wait, so a full queue (for example 64
        // pending items at the default) fails the task immediately instead of blocking the caller.
        return _queue.Writer.TryWrite(item)
            ? item.Task
            : Task.FromException<TResult>(new InvalidOperationException(
                $"StaWorker '{Name}' is kuyrugu kapali; yeni is kabul edilmiyor."));
    }

    /// <summary>Void variant — sonucsuz is (ILHeaderSetDefaults gibi).</summary>
    public Task Submit(string operationName, Action action, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operationName);
        ArgumentNullException.ThrowIfNull(action);
        ThrowIfDisposed();

        var item = new StaWorkItemVoid(operationName, action, cancellationToken);
        return _queue.Writer.TryWrite(item)
            ? item.Task
            : Task.FromException(new InvalidOperationException(
                $"StaWorker '{Name}' is kuyrugu kapali; yeni is kabul edilmiyor."));
    }

    /// <summary>
    /// Idempotent dispose — queue kapanir, kuyruktaki isler bitince STA thread join edilir.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first caller proceeds; repeated or concurrent disposes return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Completing the writer lets the loop drain items already queued before WaitToReadAsync
        // returns false; later Submit calls get the closed-queue failure from TryWrite.
        _queue.Writer.TryComplete();
        try
        {
            await _shutdownTcs.Task.ConfigureAwait(false);
        }
        catch
        {
            // shutdown beklenmedik hata — sadece cleanup; exception yeniden throw edilmez
        }

        // By this point the loop has exited, so Join only waits for the thread to finish
        // unwinding.
        if (_thread.IsAlive)
            _thread.Join();
    }

    private void RunLoop()
    {
        try
        {
            var reader = _queue.Reader;
            // Blocking on WaitToReadAsync keeps every item on this one STA thread; awaiting here
            // would let continuations resume on a pool thread and break COM apartment affinity.
            while (reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult())
            {
                while (reader.TryRead(out var item))
                {
                    var sw = Stopwatch.StartNew();
                    try
                    {
                        item.ExecuteOnStaThread();
                    }
                    catch (Exception ex)
                    {
                        // Item-level exception'lar ExecuteOnStaThread icinde TCS'ye set edilir;
                        // burada sadece beklenmedik hata, logla ve devam et.
                        _logger?.LogError(ex, "StaWorker {WorkerName} '{OperationName}' beklenmedik exception.",
                            Name, item.OperationName);
                    }
                    finally
                    {
                        sw.Stop();
                        _logger?.LogDebug(
                            "StaWorker {WorkerName} '{OperationName}' tamamlandi: {ElapsedMs}ms",
                            Name, item.OperationName, sw.ElapsedMilliseconds);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogCritical(ex, "StaWorker {WorkerName} RunLoop fatal.", Name);
        }
        finally
        {
            // Always completed, even after a fatal loop error, so DisposeAsync never waits forever
            // on the shutdown signal.
            _shutdownTcs.TrySetResult();
        }
    }

    private void ThrowIfDisposed()
    {
        // Checked before enqueueing; a dispose racing with this check still ends in the
        // closed-queue failure rather than a lost item.
        ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
    }
}

internal abstract class StaWorkItem
{
    public string OperationName { get; }
    public CancellationToken CancellationToken { get; }

    protected StaWorkItem(string operationName, CancellationToken cancellationToken)
    {
        OperationName = operationName;
        CancellationToken = cancellationToken;
    }

    public abstract void ExecuteOnStaThread();
}

internal sealed class StaWorkItem<TResult> : StaWorkItem
{
    private readonly Func<TResult> _func;
    private readonly TaskCompletionSource<TResult> _tcs;

    public StaWorkItem(string operationName, Func<TResult> func, CancellationToken cancellationToken)
        : base(operationName, cancellationToken)
    {
        _func = func;
        // Asynchronous continuations keep caller code off the STA thread once the result is set.
        _tcs = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public Task<TResult> Task => _tcs.Task;

    public override void ExecuteOnStaThread()
    {
        // A token cancelled while the item sat in the queue skips the call entirely; cancellation
        // after the call starts is only honoured if the work itself throws for this same token.
        if (CancellationToken.IsCancellationRequested)
        {
            _tcs.TrySetCanceled(CancellationToken);
            return;
        }

        try
        {
            var result = _func();
            _tcs.TrySetResult(result);
        }
        catch (OperationCanceledException oce) when (oce.CancellationToken == CancellationToken)
        {
            _tcs.TrySetCanceled(oce.CancellationToken);
        }
        catch (Exception ex)
        {
            _tcs.TrySetException(ex);
        }
    }
}

internal sealed class StaWorkItemVoid : StaWorkItem
{
    private readonly Action _action;
    private readonly TaskCompletionSource _tcs;

    public StaWorkItemVoid(string operationName, Action action, CancellationToken cancellationToken)
        : base(operationName, cancellationToken)
    {
        _action = action;
        _tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public Task Task => _tcs.Task;

    public override void ExecuteOnStaThread()
    {
        if (CancellationToken.IsCancellationRequested)
        {
            _tcs.TrySetCanceled(CancellationToken);
            return;
        }

        try
        {
            _action();
            _tcs.TrySetResult();
        }
        catch (OperationCanceledException oce) when (oce.CancellationToken == CancellationToken)
        {
            _tcs.TrySetCanceled(oce.CancellationToken);
        }
        catch (Exception ex)
        {
            _tcs.TrySetException(ex);
        }
    }
}
