namespace Erp.Logo;

/// <summary>
/// E-fatura senaryosu değerleri.
/// </summary>
public static class LogoEFaturaSenaryosu
{
    /// <summary>Temel fatura senaryosu.</summary>
    public const int Temel = 1;

    /// <summary>Ticari fatura senaryosu.</summary>
    public const int Ticari = 2;
}
