using System.Threading.Channels;

namespace ERP.Logging.Pipeline;

/// <summary>
/// Wraps a bounded channel where the call-site write never blocks: if the consumer falls behind, the oldest entries
/// are dropped instead of stalling the app. Central logging must never be a reason a shop-floor terminal stops working.
/// </summary>
internal sealed class ErpLogChannel
{
    private readonly Channel<ErpLogEvent> _channel;
    private long _dropped;

    public ErpLogChannel(int capacity)
    {
        // With DropOldest, TryWrite on a full channel still succeeds by evicting the oldest item,
        // which the callback counts.
        var options = new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        };
        _channel = Channel.CreateBounded<ErpLogEvent>(options, _ => Interlocked.Increment(ref _dropped));
    }

    public long DroppedCount => Interlocked.Read(ref _dropped);

    public bool TryWrite(ErpLogEvent logEvent)
    {
        var written = _channel.Writer.TryWrite(logEvent);
        // TryWrite returns false mainly after Complete(). Events logged during shutdown are
        // counted as dropped.
        if (!written) Interlocked.Increment(ref _dropped);
        return written;
    }

    public IAsyncEnumerable<ErpLogEvent> ReadAllAsync(CancellationToken cancellationToken) =>
        _channel.Reader.ReadAllAsync(cancellationToken);

    public void Complete() => _channel.Writer.TryComplete();
}
