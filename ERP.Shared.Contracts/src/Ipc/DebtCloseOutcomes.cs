/*
 * Lists the outcome codes of a debt-close operation as lowercase words without separators;
 * RolledBack, for example, is rolledback, so text matches need these exact spellings.
 */
namespace ERP.Shared.Contracts.Ipc;

/// <summary>Outcome codes of a debt-close operation.</summary>
public static class DebtCloseOutcomes
{
    public const string Closed = "closed";
    public const string RolledBack = "rolledback";
    public const string NoChange = "nochange";
    public const string Failed = "failed";
    public const string Missing = "missing";
    public const string Mismatch = "mismatch";
    public const string Unexpected = "unexpected";
}
