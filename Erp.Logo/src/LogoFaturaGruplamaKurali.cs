namespace Erp.Logo;

/// <summary>
/// İrsaliyelerin faturalara gruplanma kuralı.
/// </summary>
public enum LogoFaturaGruplamaKurali
{
    /// <summary>Her irsaliye ayrı bir fatura.</summary>
    IrsaliyeBasina = 0,

    /// <summary>Aynı cariye ait irsaliyeler tek fatura.</summary>
    CariBasina = 1,

    /// <summary>Ay sonu toplu fatura.</summary>
    AySonu = 2,
}
