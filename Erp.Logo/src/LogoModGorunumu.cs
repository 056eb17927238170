namespace Erp.Logo;

/// <summary>Kurulum ekranının (bağlantı modu seçimi) düz modeli: başlık, açıklama, önerilen mod
/// ve gerekçesi, etiketler, fiyat notu ve mod kartları.</summary>
public sealed record LogoModGorunumu(
    string Baslik, string Aciklama,
    string OnerilenMod, string OneriGerekcesi, string OnerilenEtiketi, string YakindaEtiketi,
    string OnkosulBasligi, string FiyatNotu,
    IReadOnlyList<LogoModKarti> Modlar);
