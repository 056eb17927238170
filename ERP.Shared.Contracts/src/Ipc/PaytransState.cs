namespace ERP.Shared.Contracts.Ipc;

/// <summary>Bir PAYTRANS kaydinin evreni read-only durumu.</summary>
public sealed record PaytransState
{
    public long Ref { get; init; }
    public long CardRef { get; init; }
    public int Sign { get; init; }
    public decimal Total { get; init; }
    /// <summary>
    /// Paid is compared against Total to derive the open amount.
    /// </summary>
    public decimal Paid { get; init; }
    public bool Cancelled { get; init; }
    public string? Currency { get; init; }
}

/// <summary>FIFO normal dagitim sonucunda evren ODEME DETAYI satiri dagilimi.</summary>
public sealed record PaytransChange
{
    public long Ref { get; init; }
    public int Sign { get; init; }
    /// <summary>
    /// Null before or after means that side's amount was not recorded.
    /// </summary>
    public decimal? PaidBefore { get; init; }
    public decimal? PaidAfter { get; init; }
}
