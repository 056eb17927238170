/*
 * Immutable records describe a LogoPaytrans row's state, a per-row change with nullable before and
 * after paid amounts, a set of optional expected values, and the outcome of a closing attempt that
 * carries both snapshots, the closed amount, error details and the affected rows.
 */
namespace Erp.Logo;

public sealed record LogoPaytransDurumu(long Ref, long CariRef, int Isaret,
                                        decimal Toplam, decimal Odenen,
                                        bool Iptal, string Doviz)
{
    /// <summary>
    /// Computed on each read, not stored: Toplam 100 and Odenen 40 give 60, and the value goes
    /// negative when Odenen exceeds Toplam.
    /// </summary>
    public decimal Acik => Toplam - Odenen;
}

public sealed record LogoPaytransDegisimi(long Ref, int Isaret,
                                          decimal? OdenenOnce,
                                          decimal? OdenenSonra);

/// <summary>
/// Every member defaults to null, so a caller can set only the values it needs.
/// </summary>
public sealed record LogoPaytransBeklenen(long? CariRef = null,
                                          int? Isaret = null,
                                          decimal? Acik = null,
                                          string? Doviz = null);

public sealed record LogoBorcKapamaSonucu(bool Basarili,
                                          string Sonuc,
                                          LogoPaytransDurumu? Once,
                                          LogoPaytransDurumu? Sonra,
                                          decimal KapananTutar,
                                          int? LogoHataKodu,
                                          string? Hata,
                                          IReadOnlyList<string> Kontroller,
                                          IReadOnlyList<LogoPaytransDegisimi>
                                              DegisenSatirlar)
{
    /// <summary>
    /// String values for comparison with Sonuc; as const fields, they are copied into any code that
    /// uses them.
    /// </summary>
    public const string Kapandi = "closed";
    public const string GeriAlindi = "rolledback";
    public const string Degismedi = "nochange";
    public const string Basarisiz = "failed";
    public const string Yok = "missing";
    public const string Uyusmuyor = "mismatch";
    public const string Beklenmeyen = "unexpected";
}
