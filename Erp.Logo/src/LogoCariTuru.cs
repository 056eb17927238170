namespace Erp.Logo;

/// <summary>Logo cari türleri.</summary>
public static class LogoCariTuru
{
    /// <summary>1 — alıcı.</summary>
    public const int Alici = 1;

    /// <summary>2 — satıcı.</summary>
    public const int Satici = 2;

    /// <summary>3 — alıcı + satıcı.</summary>
    public const int AliciSatici = 3;
}
