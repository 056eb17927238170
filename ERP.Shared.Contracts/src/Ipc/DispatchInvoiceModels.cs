/*
 * Request records for previewing and creating an invoice from dispatch references; the create
 * request repeats Kind and DispatchRefs and adds optional header fields.
 */
namespace ERP.Shared.Contracts.Ipc;

public sealed record DispatchInvoicePreviewRequest
{
    public required string Kind { get; init; }
    public required IReadOnlyList<long> DispatchRefs { get; init; }
}

public sealed record DispatchInvoiceCreateRequest
{
    public required string Kind { get; init; }
    public required IReadOnlyList<long> DispatchRefs { get; init; }

    public string? Number { get; init; }
    public DateOnly? Date { get; init; }

    public string? DocumentNumber { get; init; }
    public string? SpecialCode { get; init; }
    public string? AuthCode { get; init; }
    /// <summary>
    /// Defaults to an empty array, so unset Notes is empty rather than null.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    public bool AllowMultiDispatch { get; init; }
    /// <summary>
    /// Defaults to true, so omitting it leaves the flag on.
    /// </summary>
    public bool CheckRights { get; init; } = true;

    public string? ProjectCode { get; init; }
}
