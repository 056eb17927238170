namespace ERP.Logging.Sinks;

/// <summary>Settings for <see cref="RollingFileSink"/>.</summary>
public sealed class RollingFileSinkOptions
{
    /// <summary>
    /// Absolute directory the file sink writes to. Pick a path the service account owns. Rolling files are
    /// named <c>{FileNamePrefix}-yyyyMMdd.log</c>.
    /// </summary>
    public required string DirectoryPath { get; set; }

    /// <summary>Name prefix shared by all rolling files (default <c>erp-bridge</c>).</summary>
    public string FileNamePrefix { get; set; } = "erp-bridge";

    /// <summary>File name extension including the dot (default <c>.log</c>).</summary>
    public string FileNameExtension { get; set; } = ".log";

    /// <summary>Soft cap on a single file before the sink rolls to the next numbered sibling (default 10 MiB).</summary>
    public long MaxFileSizeBytes { get; set; } = 10L * 1024 * 1024;

    /// <summary>Most recent files to retain; older files are pruned on rollover (default 30).</summary>
    public int MaxFileCount { get; set; } = 30;

    /// <summary>Newline emitted between log entries. Defaults to <c>\n</c> for cross-platform consistency.</summary>
    public string LineSeparator { get; set; } = "\n";

    /// <summary>Emit one JSON object per line (default) instead of a human-readable layout.</summary>
    public bool UseJsonLines { get; set; } = true;
}
