using System.Collections.Generic;

namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// IPC request: edit existing invoice lines in-place on Winline. Used to fix mistakes
/// in SATIR rows without touching FATBIL (the header totals).
/// <para>
/// v1 supports a tightly scoped set of non-financial fields: kod, isk, prsno.
/// Editing fiyat/mik/bedel is allowed but the caller is expected to know what
/// they're doing — the bridge will NOT recompute totals; that's a separate
/// invoice-create concern.
/// </para>
/// <para>
/// The bridge:
/// - Scopes lines by <c>RECSTAMP</c> (preferred) or by <c>FATIRS_NO + lineNumber</c>.
/// - Rejects lines whose <c>(REMPRE, REMSUB, REMID, PROJEKOD)</c> differ from the
///   caller's scope.
/// - Returns the BEFORE value of every changed field so the caller can audit.
/// </para>
/// </summary>
public sealed record InvoiceLinePatchRequest
{
    /// <summary><c>PurchaseReceipt</c> | <c>PurchaseInvoice</c>.</summary>
    public required string Kind { get; init; }
    /// <summary>Authoritative ref. SATIR.FATIRS_NO.</summary>
    public required long InvoiceRef { get; init; }
    /// <summary>Human-readable label for audit messages, not used for SQL.</summary>
    public string? InvoiceNumber { get; init; }
    /// <summary>One or more field-change deltas.</summary>
    public required IReadOnlyList<InvoiceLinePatch> Lines { get; init; }
}

/// <summary>One line's patch.</summary>
public sealed record InvoiceLinePatch
{
    /// <summary>
    /// Identifies the SATIR row to patch; the bridge rejects it if the line falls outside the
    /// caller's scope.
    /// </summary>
    public required long LineRef { get; init; }
    /// <summary>Field name (lowercase) → new value. Empty string = explicit clear.</summary>
    public required IReadOnlyDictionary<string, string> Fields { get; init; }
    /// <summary>Per-line safety net; bridge refuses if present + mismatched.</summary>
    public IReadOnlyDictionary<string, string>? Expected { get; init; }
}

/// <summary>One field-change result entry.</summary>
public sealed record InvoiceLineFieldChange
{
    /// <summary>
    /// Matches the LineRef of the patch that produced this entry, so results can be joined back to
    /// requests.
    /// </summary>
    public required long LineRef { get; init; }
    public required string Field { get; init; }
    /// <summary>
    /// Value before the change, returned so the caller can audit; null when the field was not read.
    /// </summary>
    public string? Old { get; init; }
    public string? New { get; init; }
    /// <summary>ok | rejected | skipped.</summary>
    public required string Status { get; init; }
    public string? Reason { get; init; }
    /// <summary>
    /// Value read back after the write, to compare against New.
    /// </summary>
    public string? Verified { get; init; }
}
