namespace Calsalor.Blazor;

/// <summary>
/// Örnek değerlerle değerlendirme sonucu.
/// </summary>
public readonly record struct CalsalorFormulaOnizleme(bool Degerlendirildi, object? Deger)
{
    /// <summary>Henüz önizleme yok / değerlendirilemedi.</summary>
    public static CalsalorFormulaOnizleme Yok => default;

    /// <summary>Başarılı sonuç.</summary>
    public static CalsalorFormulaOnizleme Sonuc(object? deger) => new(true, deger);
}
