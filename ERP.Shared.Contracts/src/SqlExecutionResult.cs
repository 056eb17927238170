using System.Collections.Generic;

namespace ERP.Shared.Contracts;

/// <summary>
/// SQLCatalog çalıştırma sonucu.
///
/// Başarı/hata + kolon metadata + satır sayısı + yürütme süresi.
/// </summary>
public sealed record SqlExecutionResult
{
    /// <summary>İstek korelasyon ID'si (logging için).</summary>
    public required string RequestId { get; init; }

    /// <summary>Sorgu başarılı mı.</summary>
    public required bool Success { get; init; }

    /// <summary>Hata mesajı (Success=false durumunda dolu).</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Hata kodu.</summary>
    public string? ErrorCode { get; init; }

    /// <summary>Etkilenen / dönen satır sayısı.</summary>
    public required long RowCount { get; init; }

    /// <summary>Yürütme süresi (ms).</summary>
    public required long ElapsedMs { get; init; }

    /// <summary>SqlException varsa SQL Server error number (debug).</summary>
    public int? SqlErrorNumber { get; init; }

    /// <summary>
    /// Sonuç kolon adları — UI tablo header'ı için.
    /// </summary>
    public IReadOnlyList<string>? Columns { get; init; }

    /// <summary>
    /// Kolon type'ları (parallel array Columns'la) — "NVARCHAR", "DECIMAL",
    /// "INT", "DATETIME" gibi SQL Server type adları.
    /// </summary>
    public IReadOnlyList<string>? ColumnTypes { get; init; }
}
