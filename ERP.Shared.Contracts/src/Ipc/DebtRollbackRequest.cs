namespace ERP.Shared.Contracts.Ipc;

/// <summary>PAYTRANS debit kaydina bagli bir ODEME DETAYI borc dusumunu geri alma istegi.</summary>
public sealed record DebtRollbackRequest
{
    public long TransRef { get; init; }
    /// <summary>
    /// Nullable guards; left null, the card, sign or currency is not compared.
    /// </summary>
    public long? ExpectedCardRef { get; init; }
    public int? ExpectedSign { get; init; }
    public string? ExpectedCurrency { get; init; }
}
