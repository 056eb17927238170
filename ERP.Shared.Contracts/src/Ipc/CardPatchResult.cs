namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// Express append-only CLCARD patch sonucu. <paramref name="DryRun"/> <c>true</c>
/// iken parser sadece degisiklik planini dondurur.
/// </summary>
public sealed record CardPatchResult
{
    /// <summary>
    /// Success and Changes must always be set by the creator; an empty Changes list is still
    /// required rather than null.
    /// </summary>
    public required bool Success { get; init; }
    public bool Found { get; init; }
    public long? LogicalRef { get; init; }
    public string? Code { get; init; }
    public bool DryRun { get; init; }
    public bool Written { get; init; }
    /// <summary>
    /// With DryRun true this list is only the planned changes, so Written stays false.
    /// </summary>
    public required IReadOnlyList<CardFieldChange> Changes { get; init; }
    public string? ErrorMessage { get; init; }
}
