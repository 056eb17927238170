namespace ERP.Logging;

using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// Async-aware log scope yigini (AsyncLocal).
/// Scope'lar ToString ile serilesen etiketler olarak per-log yakalanir.
/// </summary>
internal sealed class ErpLoggerScope
{
    /// <summary>
    /// Each async flow sees its own value; a stack is replaced with a copy rather than changed
    /// in place, so pushes and pops in one flow are not seen by another.
    /// </summary>
    private static readonly AsyncLocal<Stack<object>?> _stack = new();

    /// <summary>Suanki yigindan snapshot — her log olayi kendi kopyasini tasir.</summary>
    public static IReadOnlyList<string> CurrentSnapshot()
    {
        Stack<object>? stack = _stack.Value;
        if (stack is null || stack.Count == 0)
        {
            return Array.Empty<string>();
        }

        var snapshot = new string[stack.Count];
        int index = 0;
        foreach (object scope in stack)
        {
            // Scope state is turned into text at log time, so later changes to a mutable scope
            // object do not reach records already written.
            snapshot[index++] = scope.ToString() ?? string.Empty;
        }

        return snapshot;
    }

    public static IDisposable Push(object state)
    {
        Stack<object>? current = _stack.Value;
        var next = current is null ? new Stack<object>() : new Stack<object>(current.Reverse());
        next.Push(state);
        _stack.Value = next;
        // The disposer pops whatever is on top, not the state it pushed, so scopes must be
        // disposed in reverse order.
        return new PopOnDispose();
    }

    private sealed class PopOnDispose : IDisposable
    {
        public void Dispose()
        {
            Stack<object>? stack = _stack.Value;
            // Extra or late disposals on an empty or missing stack are ignored.
            if (stack is not null && stack.Count > 0)
            {
                var next = new Stack<object>(stack.Reverse());
                next.Pop();
                _stack.Value = next;
            }
        }
    }
}
