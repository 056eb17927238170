namespace Erp.Logo;

/// <summary>
/// Banka fişi önizlemesinin sonucu: gönderim yapılmadan ne gideceğini gösterir.
/// </summary>
/// <param name="Basarili">Fiş denetimden geçti mi.</param>
/// <param name="Sorunlar">Engeller; boşsa denetim geçti.</param>
/// <param name="BankaHesapAdi">Banka hesabının adı; çözümlenemediyse <c>null</c>.</param>
/// <param name="Toplam">Satır tutarlarının toplamı.</param>
/// <param name="SatirSayisi">Fişteki satır sayısı.</param>
/// <param name="MevcutRef">Mevcut kayıt referansı; bilinmiyorsa <c>null</c>.</param>
public sealed record LogoBankaOnizleme(
    bool Basarili,
    IReadOnlyList<string> Sorunlar,
    string? BankaHesapAdi,
    decimal Toplam,
    int SatirSayisi,
    int? MevcutRef);
