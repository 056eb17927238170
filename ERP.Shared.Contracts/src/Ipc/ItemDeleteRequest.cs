namespace ERP.Shared.Contracts.Ipc;

/// <summary>Deletes an item card by its code.</summary>
public sealed record ItemDeleteRequest
{
    public required string Code { get; init; }

    /// <summary>Also deletes the card's dependent rows (variants, prices) before the card.</summary>
    public bool Cascade { get; init; }
}

/// <summary>Result of an <see cref="ItemDeleteRequest"/>.</summary>
public sealed record ItemDeleteResult
{
    public required bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}
