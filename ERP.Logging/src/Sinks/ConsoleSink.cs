/*
 * Formats each event as time, three-letter level tag, category and message, then any properties in
 * braces and any exception on the following lines. It writes the result to the console in a color
 * chosen by level. All of the work is synchronous, so the returned ValueTask is always already
 * completed.
 */
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;

namespace ERP.Logging.Sinks;

/// <summary>Writes human-readable log lines to the process console. Intended for dev and operator diagnostics.</summary>
public sealed class ConsoleSink : IErpLogSink
{
    private readonly object _writeLock = new();

    public string Name => "console";

    public ValueTask WriteAsync(ErpLogEvent logEvent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(logEvent);
        cancellationToken.ThrowIfCancellationRequested();

        var sb = new StringBuilder(256);
        // Shows the time only, with no date or offset, in invariant culture, for example
        // 14:03:07.250.
        sb.Append(logEvent.Timestamp.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture));
        sb.Append(' ');
        sb.Append(LevelTag(logEvent.Level));
        sb.Append(' ');
        sb.Append(logEvent.Category);
        sb.Append(": ");
        sb.Append(logEvent.Message);

        // For example, machineName TERM1 and pid 42 give " {machineName="TERM1", pid=42}".
        if (logEvent.Properties.Count > 0)
        {
            sb.Append(" {");
            var first = true;
            foreach (var (key, value) in logEvent.Properties)
            {
                if (!first) sb.Append(", ");
                sb.Append(key).Append('=').Append(FormatValue(value));
                first = false;
            }
            sb.Append('}');
        }

        if (logEvent.Exception is { } ex)
        {
            sb.AppendLine();
            // Exception.ToString adds the type, message and stack trace, so this part can span
            // many lines.
            sb.Append(ex);
        }

        // The lock makes setting the color, writing and restoring the color one step, so
        // concurrent calls through this sink cannot print a line in another call's color.
        lock (_writeLock)
        {
            var previous = Console.ForegroundColor;
            try
            {
                Console.ForegroundColor = LevelColor(logEvent.Level);
                Console.Out.WriteLine(sb.ToString());
            }
            finally
            {
                // The finally block restores the color even when the write throws.
                Console.ForegroundColor = previous;
            }
        }

        return ValueTask.CompletedTask;
    }

    public ValueTask FlushAsync(CancellationToken cancellationToken)
    {
        Console.Out.Flush();
        return ValueTask.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        Console.Out.Flush();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// LogLevel.None, or any value outside the enum, falls through to "???".
    /// </summary>
    private static string LevelTag(LogLevel level) => level switch
    {
        LogLevel.Trace => "TRC",
        LogLevel.Debug => "DBG",
        LogLevel.Information => "INF",
        LogLevel.Warning => "WRN",
        LogLevel.Error => "ERR",
        LogLevel.Critical => "CRT",
        _ => "???"
    };

    private static ConsoleColor LevelColor(LogLevel level) => level switch
    {
        LogLevel.Trace => ConsoleColor.DarkGray,
        LogLevel.Debug => ConsoleColor.Gray,
        LogLevel.Information => ConsoleColor.White,
        LogLevel.Warning => ConsoleColor.Yellow,
        LogLevel.Error => ConsoleColor.Red,
        LogLevel.Critical => ConsoleColor.Magenta,
        _ => ConsoleColor.Gray
    };

    /// <summary>
    /// Strings are quoted so they can be told apart from numbers, and IFormattable values use
    /// invariant culture, so 1.5 never prints as 1,5.
    /// </summary>
    private static string FormatValue(object? value) => value switch
    {
        null => "null",
        string s => "\"" + s + "\"",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "null"
    };
}
