using System;
using System.Collections.Generic;
using ERP.Core.Catalog;

namespace ERP.Shared.Contracts;

/// <summary>
/// SQLCatalog okuma isteği.
/// </summary>
public sealed record CatalogSqlReadRequest
{
    /// <summary>
    /// Starts as an empty case-insensitive dictionary, so Parameters is never null even when the
    /// initializer omits it.
    /// </summary>
    private readonly IReadOnlyDictionary<string, object?> _parameters =
        new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

    /// <summary>İstek korelasyonu.</summary>
    public required string RequestId { get; init; }

    /// <summary>Katalog zarfı.</summary>
    public required CatalogEnvelope Envelope { get; init; }

    /// <summary>
    /// Çalıştırılacak sorgunun kimliği.
    /// </summary>
    public required string QueryId { get; init; }

    /// <summary>Hedef firma numarası.</summary>
    public required int FirmNo { get; init; }

    /// <summary>Hedef dönem numarası.</summary>
    public int? PeriodNo { get; init; }

    /// <summary>
    /// SQL parametreleri (SELECT @p1, @p2 ...). Atanan sözlük büyük/küçük harf
    /// duyarsız bir kopyaya aktarılır; null atanırsa boş sözlük kalır.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Parameters
    {
        get => _parameters;
        init
        {
            // Always copies into a fresh dictionary, so later changes to the caller's dictionary
            // never reach this record, and lookups ignore case.
            var copy = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            if (value != null)
            {
                foreach (var (key, item) in value)
                {
                    // Indexer assignment, not Add: keys differing only by case collapse to one
                    // entry, the last one winning, instead of throwing.
                    copy[key] = item;
                }
            }
            // A null value leaves an empty dictionary rather than null.
            _parameters = copy;
        }
    }

    /// <summary>Okuma batch boyu (default 1000).</summary>
    public int BatchSize { get; init; } = SyncBatchSize.Default;

    /// <summary>SQL command timeout sn (default 60).</summary>
    public int CommandTimeoutSeconds { get; init; } = 60;

    /// <summary>
    /// Dönmesi istenen en fazla satır sayısı (default null = tüm).
    /// </summary>
    public int? MaxRows { get; init; }
}
