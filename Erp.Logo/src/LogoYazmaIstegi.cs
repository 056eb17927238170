namespace Erp.Logo;

/// <summary>Deftere yeni bir yazma girişimi açmak için gereken bilgiler.</summary>
public sealed record LogoYazmaIstegi(
    string Anahtar,
    string Kaynak,
    string KaynakAnahtari,
    string Varlik,
    string Kanal,
    int Firma,
    string? Kullanici = null);
