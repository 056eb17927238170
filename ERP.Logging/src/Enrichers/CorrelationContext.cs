using System.Collections.Immutable;

namespace ERP.Logging.Enrichers;

/// <summary>
/// Ambient correlation scope propagated across async calls via <see cref="AsyncLocal{T}"/>. Wrap a request, job, or
/// transaction in a <see cref="BeginScope(string)"/> call and every log event emitted inside the scope carries the id.
/// </summary>
public static class CorrelationContext
{
    /// <summary>
    /// The stack is immutable: a push or pop sets a new one in the current flow only, so child
    /// flows that begin their own scopes never change their parent's or each other's.
    /// </summary>
    private static readonly AsyncLocal<ImmutableStack<string>?> _stack = new();

    public static string? Current =>
        _stack.Value is { IsEmpty: false } stack ? stack.Peek() : null;

    public static IDisposable BeginScope(string correlationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(correlationId);
        // The stack is created lazily per flow. Without it, Current stays null.
        _stack.Value = (_stack.Value ?? ImmutableStack<string>.Empty).Push(correlationId);
        return new PopOnDispose();
    }

    public static IDisposable BeginScope() => BeginScope(Guid.NewGuid().ToString("N"));

    private sealed class PopOnDispose : IDisposable
    {
        public void Dispose()
        {
            // Each dispose pops the top entry whatever it is, so scopes must be disposed in
            // reverse order.
            if (_stack.Value is { IsEmpty: false } stack)
                _stack.Value = stack.Pop();
        }
    }
}

/// <summary>Adds the ambient correlation id (if any) to every log event.</summary>
public sealed class CorrelationEnricher : IErpLogEnricher
{
    public void Enrich(IDictionary<string, object> properties)
    {
        ArgumentNullException.ThrowIfNull(properties);
        var id = CorrelationContext.Current;
        if (id is not null)
            properties["correlationId"] = id;
    }
}
