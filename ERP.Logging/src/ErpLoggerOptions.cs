namespace ERP.Logging;

using System.Collections.Generic;
using Microsoft.Extensions.Logging;

/// <summary>
/// ERP custom logger'inin ayarlari.
/// CategoryLevels kategori-bazli min level esleme sagliyor (provider agirliklari DEGIL).
/// </summary>
public sealed class ErpLoggerOptions
{
    /// <summary>Kategori (prefix) — min level. "" (bos dize) fallback; en uzun onek eslesir. Varsayilan: Microsoft/System gurultusunu bastirir.</summary>
    public Dictionary<string, LogLevel> CategoryLevels { get; } = new()
    {
        [""] = LogLevel.Information,        // fallback
        ["Microsoft"] = LogLevel.Warning,
        ["System"] = LogLevel.Warning
    };

    /// <summary>Kanal doldurma esigi — dolarken drop-oldest + kayip sayaci artar (UI asla bloklanmaz). Bkz. <see cref="ERP.Logging.Pipeline.ErpLogChannel"/>.</summary>
    public int ChannelCapacity { get; set; } = 10000;

    /// <summary>Host dispose olurken fan-out'un tamamlanmasi icin bekleme suresi.</summary>
    public TimeSpan FlushTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// When false, records carry an empty scope list and the scope stack is never read.
    /// </summary>
    public bool IncludeScopes { get; set; } = true;
}
