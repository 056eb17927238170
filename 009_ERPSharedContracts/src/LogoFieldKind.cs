namespace ERP.Shared.Contracts;

/// <summary>
/// Subset of LOGO field types needed for edit-dialog generation.
/// </summary>
public enum LogoFieldKind
{
    /// <summary>
    /// Zero is the default, so an unset or unknown kind falls back to Other.
    /// </summary>
    Other = 0,
    Number = 1,
    Date = 2,
    Time = 3,
    String = 4,
    Boolean = 5,
    DateTime = 6,
    Memo = 7,
    Collection = 8,
    Reference = 9
}
