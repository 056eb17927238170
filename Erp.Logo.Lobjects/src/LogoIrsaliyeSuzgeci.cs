namespace Erp.Logo.Lobjects;

/// <summary>
/// İrsaliye listesi süzgeci: tür, tarih aralığı, cari, TrCode'lar ve en fazla kayıt sayısı.
/// </summary>
public sealed record LogoIrsaliyeSuzgeci(
    LogoIrsaliyeTuru Tur,
    DateOnly? Baslangic = null,
    DateOnly? Bitis = null,
    string? CariKodu = null,
    IReadOnlyCollection<int>? TrCodes = null,
    int EnFazla = 2000);
