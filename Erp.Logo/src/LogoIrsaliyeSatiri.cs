/*
 * Defines the irsaliye header record with its lines and optional metadata, and the field-name
 * constants for invoice lines.
 */
namespace Erp.Logo;

/// <summary>Faturaya aktarılacak bir irsaliye satırı. Kalemlerin Fiyat/KdvOrani/BirimKodu'su null ise
/// fatura yazılırken irsaliye satırındaki değerlerden doldurulur.</summary>
public sealed record LogoIrsaliyeSatiri(
    string MalzemeKodu,
    decimal Miktar,
    decimal? Fiyat = null,
    decimal? KdvOrani = null,
    string? BirimKodu = null,
    string? ProjeKodu = null);

/// <summary>Faturaya aktarılacak bir irsaliye: başlık + satırlar.</summary>
public sealed record LogoIrsaliye(
    LogoIrsaliyeTuru Tur,
    string CariKodu,
    IReadOnlyList<LogoIrsaliyeSatiri> Satirlar,
    DateOnly? Tarih = null,
    string? Numara = null,
    int? TrCode = null,
    string? BelgeNo = null,
    string? Aciklama = null,
    string? ProjeKodu = null)
{
    /// <summary>
    /// Each property is initialized from the positional parameter of the same name, so constructor
    /// arguments and with-expressions set the same init-only values.
    /// </summary>
    public LogoIrsaliyeTuru Tur { get; init; } = Tur;
    public string CariKodu { get; init; } = CariKodu;
    public IReadOnlyList<LogoIrsaliyeSatiri> Satirlar { get; init; } = Satirlar;
    public DateOnly? Tarih { get; init; } = Tarih;
    public string? Numara { get; init; } = Numara;
    public int? TrCode { get; init; } = TrCode;
    public string? BelgeNo { get; init; } = BelgeNo;
    public string? Aciklama { get; init; } = Aciklama;
    public string? ProjeKodu { get; init; } = ProjeKodu;
}

/// <summary>Fatura satırının alan adları.</summary>
public static class LogoFaturaSatirAlani
{
    public const string Hesap = "ACCOUNT";
    public const string MasrafMerkezi = "CENTER";
    public const string Proje = "PROJECT";

    /// <summary>
    /// Tumu holds the three constants in the order Hesap, MasrafMerkezi, Proje.
    /// </summary>
    public static readonly IReadOnlyList<string> Tumu = [Hesap, MasrafMerkezi, Proje];
}
