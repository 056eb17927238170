/*
 * Immutable records for Logo "Tahsil/Tediye" bank slips: one holds the outcome of a write with its
 * message lists, one holds a slip header with its lines, and one describes a single line.
 */
namespace Erp.Logo;

/// <summary>Logo'ya yazılan Banka Fişi ("Tahsil/Tediye") sonucu.</summary>
public sealed record LogoBankaFisSonucu(
    bool Basarili, int? LogicalRef, string? Numara, string? Hata)
{
    /// <summary>
    /// These four lists default to an empty array when init leaves them unset, so callers can
    /// enumerate them without null checks.
    /// </summary>
    public IReadOnlyList<string> Yazilan { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Atlanan { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Denetimler { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Uyarilar { get; init; } = Array.Empty<string>();
    public bool OtomatikSilindi { get; init; }
}

/// <summary>Logo'daki bir "Tahsil/Tediye" fişinin üst bilgisi ve satırları.</summary>
public sealed record LogoBankaFisBilgisi(
    bool Bulundu, int? LogicalRef, string? Numara, DateOnly? Tarih, int Tur, bool Iptal,
    decimal Toplam, int SatirSayisi, int CariHareketSayisi, string? BankaHesapKodu,
    IReadOnlyList<LogoBankaFisSatirBilgisi> Satirlar)
{
    /// <summary>
    /// Shared "not found" value with Bulundu false, every amount and count zero and an empty
    /// Satirlar list.
    /// </summary>
    public static readonly LogoBankaFisBilgisi Yok = new(
        false, null, null, null, 0, false, 0m, 0, 0, null,
        Array.Empty<LogoBankaFisSatirBilgisi>());
}

/// <summary>Logo'daki banka fişi satırı.</summary>
public sealed record LogoBankaFisSatirBilgisi(
    int LogicalRef, string? CariKodu, decimal Tutar, int HareketTuru, int Tur, int Isaret,
    string? Iban, DateOnly? Valor, string? Aciklama, string? BelgeNo, int CariTur, int CariIsaret);
