namespace ERP.Core.Models.Entities;

/// <summary>
/// Muhasebe hesap kodu kuralları: düzeyler noktayla ayrılır ("120" → "120.01" → "120.01.001").
/// </summary>
public static class ErpGlAccountCode
{
    /// <summary>Kodun düzeyi (parça sayısı); boş kod için 0.</summary>
    public static int LevelOf(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return 0;
        return code.Trim().Split('.').Length;
    }

    /// <summary>Bir üst hesabın kodu; kök hesapta (nokta yoksa) null.</summary>
    public static string? ParentOf(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        var trimmed = code.Trim();
        int dot = trimmed.LastIndexOf('.');
        return dot <= 0 ? null : trimmed[..dot];
    }
}
