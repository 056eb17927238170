using System.Globalization;
using System.Text;
using System.Text.Json;

using Microsoft.Extensions.Options;

namespace ERP.Logging.Sinks;

/// <summary>
/// Appends log lines to a local file on disk. Rolls over to a new file of the same prefix whenever the daily date
/// changes or the current file exceeds <see cref="RollingFileSinkOptions.MaxFileSizeBytes"/>.
/// Old files beyond <see cref="RollingFileSinkOptions.MaxFileCount"/> are deleted on each new file creation.
/// </summary>
public sealed class RollingFileSink : IErpLogSink
{
    private readonly RollingFileSinkOptions _options;
    private readonly object _writeLock = new();
    private StreamWriter? _currentWriter;
    private string? _currentFilePath;
    private DateOnly _currentDate;
    private long _currentSize;
    private int _currentSequence;
    private bool _disposed;

    public RollingFileSink(IOptions<RollingFileSinkOptions> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options.Value;
        ArgumentException.ThrowIfNullOrWhiteSpace(_options.DirectoryPath);
        Directory.CreateDirectory(_options.DirectoryPath);
    }

    public string Name => "rolling-file";

    public ValueTask WriteAsync(ErpLogEvent logEvent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(logEvent);
        cancellationToken.ThrowIfCancellationRequested();

        // Once disposed, writes are silently dropped rather than reopening a file.
        if (_disposed) return ValueTask.CompletedTask;

        var line = _options.UseJsonLines ? FormatJsonLine(logEvent) : FormatHumanLine(logEvent);

        lock (_writeLock)
        {
            // This also rolls to a new file when the UTC date has changed since the last write.
            EnsureWriter();
            // After a failed open the writer can be null; the event is then dropped.
            if (_currentWriter is null) return ValueTask.CompletedTask;

            _currentWriter.Write(line);
            _currentWriter.Write(_options.LineSeparator);
            // Counts characters, not encoded bytes, so non-ASCII text makes files grow past
            // MaxFileSizeBytes before the count reaches it.
            _currentSize += line.Length + _options.LineSeparator.Length;

            // The check runs after the write, so a file reaches the threshold before rolling. The
            // line that crosses it stays in the old file.
            if (_currentSize >= _options.MaxFileSizeBytes)
                Rotate();
        }

        return ValueTask.CompletedTask;
    }

    public ValueTask FlushAsync(CancellationToken cancellationToken)
    {
        lock (_writeLock)
        {
            _currentWriter?.Flush();
        }
        return ValueTask.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        lock (_writeLock)
        {
            // The flag is checked and set under the lock, so a second dispose is a no-op.
            if (_disposed) return ValueTask.CompletedTask;
            _disposed = true;
            _currentWriter?.Flush();
            _currentWriter?.Dispose();
            _currentWriter = null;
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>Max attempts to advance past an existing shard when a concurrent process wins the same candidate name.</summary>
    internal const int MaxOpenAttempts = 64;

    private void EnsureWriter()
    {
        // The date uses UTC, so files roll at UTC midnight, not local midnight.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        if (_currentWriter is not null && today == _currentDate) return;

        CloseCurrent();
        _currentDate = today;
        // This resumes today's highest existing sequence, so a restart appends to the last file
        // rather than starting again at the unnumbered one.
        _currentSequence = ComputeStartingSequence(today);
        OpenFile();
        // Pruning runs only when a file is opened, never on every write.
        EvictOldFiles();
    }

    private void Rotate()
    {
        CloseCurrent();
        // Sequence 1 gives "prefix-yyyyMMdd-001.log", and 12 gives "-012".
        _currentSequence++;
        OpenFile();
        EvictOldFiles();
    }

    private void OpenFile()
    {
        // FileMode.Append (below) auto-seeks to end on open, so a fresh client cannot clobber a live host's
        // logs by picking the same candidate name. Advance past any file that a concurrent process opened
        // between our resolving the name and calling the constructor. Bound attempts so a pathological
        // environment cannot spin forever.
        FileStream? fileStream = null;
        var attempt = 0;
        while (fileStream is null)
        {
            _currentFilePath = BuildFilePath(_currentDate, _currentSequence);
            try
            {
                // FileShare.Read lets viewers tail the file while it is held open for writing.
                fileStream = new FileStream(_currentFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
            }
            catch (IOException) when (attempt < MaxOpenAttempts && File.Exists(_currentFilePath))
            {
                // Another process appended to this name between our ComputeStartingSequence and our open.
                // Step to the next shard and retry; MaxFileCount eviction keeps the pile under control.
                _currentSequence++;
            }
            // The counter also advances on success, which is harmless because the loop then exits.
            attempt++;
        }

        _currentWriter = new StreamWriter(fileStream, Encoding.UTF8) { AutoFlush = true };
        // An existing file's length seeds the counter, so an appended file still rotates at the
        // same total size.
        _currentSize = fileStream.Length; // bytes already on disk count against the rotation threshold
    }

    private void CloseCurrent()
    {
        if (_currentWriter is null) return;

        // Flush before Dispose so the final bytes are on disk even if AutoFlush was briefly off.
        try { _currentWriter.Flush(); }
        catch (IOException) { /* locked/denial race; dispose below still closes the handle */ }
        // Reset afterwards so that EnsureWriter sees no writer and opens a fresh one.
        _currentWriter.Dispose();
        _currentWriter = null;
        _currentFilePath = null;
        _currentSize = 0;
    }

    private string BuildFilePath(DateOnly date, int sequence)
    {
        var datePart = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // Sequence 0 has no numeric suffix, so the day's first file is "prefix-20240101.log"
        // style.
        var name = sequence == 0
            ? $"{_options.FileNamePrefix}-{datePart}{_options.FileNameExtension}"
            : $"{_options.FileNamePrefix}-{datePart}-{sequence:D3}{_options.FileNameExtension}";
        return Path.Combine(_options.DirectoryPath, name);
    }

    private int ComputeStartingSequence(DateOnly date)
    {
        var datePart = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var searchPattern = $"{_options.FileNamePrefix}-{datePart}*{_options.FileNameExtension}";
        // The wildcard also matches the unsuffixed sequence-0 file. That file is skipped by the
        // dash check below and leaves maxSeq at 0.
        var existing = Directory.EnumerateFiles(_options.DirectoryPath, searchPattern).ToList();
        if (existing.Count == 0) return 0;

        // If the most recent file for today is already at/over the rotation limit, start at max+1
        // so we don't double-append to a full file.
        var maxSeq = 0;
        var dash = $"{_options.FileNamePrefix}-{datePart}-";
        foreach (var file in existing)
        {
            var stem = Path.GetFileNameWithoutExtension(file);
            if (!stem.StartsWith(dash, StringComparison.OrdinalIgnoreCase)) continue;
            var suffix = stem[dash.Length..];
            // NumberStyles.None rejects signs and spaces, so names such as "-abc" or "- 1" are
            // ignored.
            if (int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out var seq) && seq > maxSeq)
                maxSeq = seq;
        }

        var candidatePath = BuildFilePath(date, maxSeq);
        // Only the highest shard's size is checked. A full "-003" makes the sink start at 4.
        if (File.Exists(candidatePath) && new FileInfo(candidatePath).Length >= _options.MaxFileSizeBytes)
            return maxSeq + 1;

        return maxSeq;
    }

    private void EvictOldFiles()
    {
        // All rolling files with our prefix, sorted newest first (the active file is always newest).
        var searchPattern = $"{_options.FileNamePrefix}-*{_options.FileNameExtension}";
        // Ordering uses last-write time, not the name, so a file touched externally can outlive
        // newer ones.
        var files = Directory.EnumerateFiles(_options.DirectoryPath, searchPattern)
            .Select(p => new FileInfo(p))
            .OrderByDescending(fi => fi.LastWriteTimeUtc)
            .ToList();

        // The newest MaxFileCount files are kept. A MaxFileCount of 0 would delete every file,
        // including the one just opened.
        for (var i = _options.MaxFileCount; i < files.Count; i++)
        {
            try { files[i].Delete(); }
            catch (IOException) { /* locked by viewer; try again on next rotation */ }
            catch (UnauthorizedAccessException) { /* permission lost; ignore */ }
        }
    }

    private static string FormatHumanLine(ErpLogEvent e)
    {
        var sb = new StringBuilder(256);
        sb.Append(e.Timestamp.ToString("O", CultureInfo.InvariantCulture));
        sb.Append(' ').Append(e.Level).Append(' ');
        sb.Append('[').Append(e.Category).Append("] ");
        sb.Append(e.Message);
        if (e.Exception is { } ex)
        {
            // The stack trace is omitted from this layout; only the JSON layout includes it.
            sb.Append(" | ex=").Append(ex.GetType().FullName).Append(": ").Append(ex.Message);
        }
        return sb.ToString();
    }

    private static string FormatJsonLine(ErpLogEvent e)
    {
#pragma warning disable IL2026, IL3050
        var obj = new Dictionary<string, object?>
        {
            ["t"] = e.Timestamp.ToString("O", CultureInfo.InvariantCulture),
            ["level"] = e.Level.ToString(),
            ["category"] = e.Category,
            ["eventId"] = e.EventId.Id,
            ["msg"] = e.Message,
        };

        // eventName is written only when it is non-empty, which keeps the lines smaller.
        if (e.EventId.Name is { Length: > 0 } eventName)
        {
            obj["eventName"] = eventName;
        }
        if (e.Properties.Count > 0)
        {
            obj["props"] = e.Properties;
        }
        if (e.Scopes.Count > 0)
        {
            obj["scopes"] = e.Scopes;
        }
        if (e.Exception is { } ex)
        {
            obj["exception"] = new Dictionary<string, object?>
            {
                ["type"] = ex.GetType().FullName,
                ["message"] = ex.Message,
                ["stack"] = ex.StackTrace,
            };
        }

        // This serializes with reflection, which is why the trimming and AOT warnings are
        // suppressed above.
        return JsonSerializer.Serialize(obj);
#pragma warning restore IL2026, IL3050
    }
}
