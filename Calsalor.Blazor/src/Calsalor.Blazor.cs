namespace Calsalor.Blazor;

/// <summary>Yapılan tek bir temizlik işlemi: ne oldu ve kaç değere dokundu.</summary>
public sealed record CalsalorTemizlikKaydi(CalsalorTemizlikIslemi Islem, int Adet);

/// <summary>Tek bir değeri temizleme sonucu.</summary>
public sealed record CalsalorTemizlikSonucu(
    string Orijinal,
    string Metin,
    IReadOnlyList<CalsalorTemizlikKaydi> Islemler,
    CalsalorGirdiHatasi Hata)
{
    /// <summary>Temizleme metni gerçekten değiştirdi mi?</summary>
    public bool Degisti => !string.Equals(Orijinal, Metin, StringComparison.Ordinal);

    /// <summary>Hata yoksa <c>true</c>.</summary>
    public bool Gecerli => Hata == CalsalorGirdiHatasi.Yok;

    /// <summary>Belirli işlemden kaç değişiklik yapıldığı; dokunulmadıysa <c>0</c>.</summary>
    public int Adet(CalsalorTemizlikIslemi islem) => Islemler.Where(k => k.Islem == islem).Sum(k => k.Adet);
}
