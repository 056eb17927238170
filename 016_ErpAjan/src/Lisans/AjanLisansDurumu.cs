namespace Erp.Ajan.Lisans;

/// <summary>Ajanın lisans durumu: durum adı, geçerli mi, açık modüller, bitiş, bekleyen eşleştirme, kaynak ve not.</summary>
public sealed record AjanLisansDurumu(
    string Durum,
    bool Gecerli,
    IReadOnlyList<string> AcikModuller,
    DateTimeOffset? Bitis,
    AjanLisansEslesmesi? Eslesme,
    string Kaynak,
    string? Not)
{
    /// <summary>Lisans geçerli ve modül lisansta açık mı.</summary>
    public bool ModulAcik(string modul) =>
        Gecerli && AcikModuller.Contains(modul, StringComparer.OrdinalIgnoreCase);
}

/// <summary>Kurulumun lisans merkezinde bir lisansla eşleştirilmesini bekleyen kod.</summary>
public sealed record AjanLisansEslesmesi(string Kod, DateTimeOffset Bitis, string? Adres);
