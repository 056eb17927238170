namespace Erp.Ajan.Lisans;

/// <summary>
/// Ajanın lisans paneli. Lisans durumu bu arayüzden okunur ya da buradan yenilenir.
/// </summary>
public interface IAjanLisans
{
    /// <summary>Lisansın son bilinen durumunu döndürür.</summary>
    Task<AjanLisansDurumu> DurumAsync(CancellationToken ct = default);

    /// <summary>Lisans durumunu yeniler.</summary>
    Task<AjanLisansDurumu> YenileAsync(CancellationToken ct = default);

    /// <summary>Bu modül için bu anda izin var mı.</summary>
    Task<bool> ModulAcikAsync(string modul, CancellationToken ct = default);
}

/// <summary>
/// Lisans durumundaki değişiklikleri haber veren olay kaynağı.
/// </summary>
public interface IAjanLisansOlaylari
{
    /// <summary>
    /// Carries no arguments, so a subscriber learns only that the licence state changed and must
    /// read the current state itself. A null event just means no subscribers.
    /// </summary>
    event Action? Degisti;
}
