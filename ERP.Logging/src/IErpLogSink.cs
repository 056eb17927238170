namespace ERP.Logging;

/// <summary>Destination for log events. Sinks are bulkheaded: a failing sink never blocks the app or other sinks.</summary>
public interface IErpLogSink : IAsyncDisposable
{
    /// <summary>
    /// The interface requires a WriteAsync, a FlushAsync and a DisposeAsync. The dispatcher
    /// swallows any exception thrown from these calls.
    /// </summary>
    string Name { get; }
    ValueTask WriteAsync(ErpLogEvent logEvent, CancellationToken cancellationToken);
    ValueTask FlushAsync(CancellationToken cancellationToken);
}
