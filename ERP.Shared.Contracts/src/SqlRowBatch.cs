#nullable disable

using System.Collections.Generic;

namespace ERP.Shared.Contracts;

/// <summary>One streamed batch of rows from a <see cref="SqlReadRequest"/>.</summary>
public sealed record SqlRowBatch
{
    public required string RequestId { get; init; }

    /// <summary>
    /// Batches are ordered by this index; ColumnTypes arrive only with the first one.
    /// </summary>
    public required int BatchIndex { get; init; }

    /// <summary>Column names in projection order.</summary>
    public required IReadOnlyList<string> Columns { get; init; }

    /// <summary>
    /// Optional <c>SqlDbType</c> name per column, in the same order as
    /// <see cref="Columns"/>. Populated on the first batch only — the SQL
    /// SELECT often projects NULLs, so the central can't always infer the
    /// DB type from row values. The first row's value for each column is
    /// still authoritative when this list is null.
    /// </summary>
    public IReadOnlyList<string> ColumnTypes { get; init; }

    /// <summary>
    /// Rows after type-aware JSON-projection by the agent. Every value is one
    /// of the JSON primitive types (string / int / long / decimal / bool /
    /// <see cref="byte"/>[] / null). Cells use <see cref="IReadOnlyDictionary{TKey, TValue}"/>
    /// rather than a CLR-typed row so the central doesn't have to know LOGO's
    /// column list ahead of time.
    /// </summary>
    public required IReadOnlyList<IReadOnlyDictionary<string, object>> Rows { get; init; }
}
