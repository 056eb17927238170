namespace ERP.Shared.Contracts.Ipc;

/// <summary>PAYTRANS acik borc (debit) kaydini FIFO normal dagitimla kapatma istegi.</summary>
public sealed record DebtCloseFifoRequest
{
    public long TransRef { get; init; }
    /// <summary>
    /// StartDate and EndDate bound the FIFO distribution window.
    /// </summary>
    public DateTime StartDate { get; init; }
    public DateTime EndDate { get; init; }
    /// <summary>
    /// Each Expected value is optional; null means that property of the record is not checked.
    /// </summary>
    public long? ExpectedCardRef { get; init; }
    public int? ExpectedSign { get; init; }
    public decimal? ExpectedOpen { get; init; }
    public string? ExpectedCurrency { get; init; }
}
