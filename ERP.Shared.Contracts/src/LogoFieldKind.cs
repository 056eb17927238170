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
    Reference = 9,
    // Names the Logo objects' field types go by; names of the same kind share its value.
    Unknown = Other,
    Text = String,
    Char = String,
    WideString = 10,
    Numeric = Number,
    SInt16 = Number,
    SInt32 = 11,
    Double = 12,
    Logical = Boolean,
    Bool = Boolean,
    Bitmask = 13,
    MemoBuffer = Memo,
    SubGrp = Collection,
    Binary = 14
}
