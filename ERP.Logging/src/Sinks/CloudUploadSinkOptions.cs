/*
 * Settings read by CloudUploadSink for its endpoint, batching and disk spool.
 */
namespace ERP.Logging.Sinks;

/// <summary>
/// Opsiyonel cloud log sink ayarlari.
/// </summary>
public sealed class CloudUploadSinkOptions
{
    /// <summary>
    /// Empty by default, which the sink's constructor rejects, so it must be configured.
    /// </summary>
    public string CloudBaseUrl { get; set; } = "";

    public string LogsEndpointPath { get; set; } = "/api/logs/batch";

    public string AgentId { get; set; } = Environment.MachineName;

    public int BatchSize { get; set; } = 50;

    /// <summary>
    /// The sink treats values below 1 as 1.
    /// </summary>
    public int FlushIntervalSeconds { get; set; } = 5;

    public bool AllowInvalidServerCertificate { get; set; }

    public string SpoolDirectory { get; set; } = "erp-log-spool";

    public int MaxSpoolFiles { get; set; } = 50;
}
