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
    /// <summary>Modül lisansta açık mı: modül adı boşsa iş lisans modülü istemez; yoksa lisans geçerli ve modül açık olmalı.</summary>
    public bool ModulAcik(string? modul) =>
        string.IsNullOrWhiteSpace(modul) || Gecerli && AcikModuller.Contains(modul, StringComparer.OrdinalIgnoreCase);
}

/// <summary>Kurulumun lisans merkezinde bir lisansla eşleştirilmesini bekleyen kod.</summary>
public sealed record AjanLisansEslesmesi(string Kod, DateTimeOffset Bitis, string? Adres);
