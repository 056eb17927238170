namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// Single-item lookup by PLU code. An unknown code surfaces as
/// <see cref="ItemGetResult.Found"/> = <c>false</c> rather than an exception.
/// </summary>
public sealed record ItemGetRequest
{
    /// <summary>PLU code to look up.</summary>
    public required string Code { get; init; }
}
