namespace Erp.Logo;

/// <summary>
/// İrsaliye türü.
/// </summary>
public enum LogoIrsaliyeTuru
{
    /// <summary>Satış irsaliyesi.</summary>
    Satis = 0,

    /// <summary>Alış irsaliyesi.</summary>
    Alis = 1,
}
