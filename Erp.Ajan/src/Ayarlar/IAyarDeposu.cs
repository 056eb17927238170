namespace Erp.Ajan.Ayarlar;

/// <summary>Ayar deposu. Düz değer ve korunmuş (şifreli) değer aynı yerde, iki kolonla saklanır.</summary>
public interface IAyarDeposu
{
    Task<string?> OkuAsync(string anahtar, CancellationToken ct = default);
    Task<string?> KorunmusOkuAsync(string anahtar, CancellationToken ct = default);
    /// <summary>
    /// Writing one column clears the other for the same key.
    /// </summary>
    Task YazAsync(string anahtar, string deger, CancellationToken ct = default);
    Task KorunmusYazAsync(string anahtar, string korunmusDeger, CancellationToken ct = default);
    /// <summary>
    /// Holds plain values only.
    /// </summary>
    Task<IReadOnlyDictionary<string, string?>> TumuAsync(CancellationToken ct = default);
}

/// <summary>Sırları şifreler/deşifre eder.</summary>
public interface ISirKoruyucu
{
    string Koru(string duz);
    /// <summary>
    /// Returns null when the value cannot be decrypted.
    /// </summary>
    string? Coz(string korunmus);
}
