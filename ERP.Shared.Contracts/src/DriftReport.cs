#nullable disable

using System;
using System.Collections.Generic;

namespace ERP.Shared.Contracts;

/// <summary>
/// Result of comparing a stored <see cref="TableMetadata"/> snapshot against the
/// live DB — additions / removals and any field whose <see cref="LogoFieldKind"/>
/// changed. Cheap to display in the UI; full <see cref="TableMetadata"/> is used
/// for everything else.
/// </summary>
public sealed record DriftReport
{
    /// <summary>
    /// Fingerprints identify the stored snapshot and the live schema compared; equal values need
    /// not imply no change lists are empty, so check HasChanges.
    /// </summary>
    public required string FromFingerprint { get; init; }
    public required string ToFingerprint { get; init; }
    public required DateTimeOffset GeneratedAtUtc { get; init; }
    /// <summary>
    /// Data types are listed by number only; a removed type's fields are not also repeated in
    /// FieldsRemoved unless the producer adds them.
    /// </summary>
    public required IReadOnlyList<int> AddedDataTypes { get; init; }
    public required IReadOnlyList<int> RemovedDataTypes { get; init; }
    public required IReadOnlyList<FieldChange> FieldsAdded { get; init; }
    public required IReadOnlyList<FieldChange> FieldsRemoved { get; init; }
    public required IReadOnlyList<FieldKindChange> FieldKindChanged { get; init; }

    /// <summary>
    /// Every list is required, so none may be null here; an empty report means all five counts are
    /// zero.
    /// </summary>
    public bool HasChanges =>
        AddedDataTypes.Count > 0
        || RemovedDataTypes.Count > 0
        || FieldsAdded.Count > 0
        || FieldsRemoved.Count > 0
        || FieldKindChanged.Count > 0;
}

/// <summary>
/// FieldPath is matched by string as produced, so case or separator differences count as a change.
/// </summary>
public sealed record FieldChange(int DataTypeNumber, string FieldPath);

public sealed record FieldKindChange(int DataTypeNumber, string FieldPath,
    LogoFieldKind From, LogoFieldKind To);
