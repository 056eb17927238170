namespace Calsalor.Blazor;

/// <summary>Kolonun veri türü: sıralama, hizalama ve biçim buna göre seçilir.</summary>
public enum GridColType
{
    Text,
    Number,
    Money,
    Date,
}

/// <summary>Kolon toplama işlevi (Toplam / Ortalama / Min / Max / Sayı).</summary>
public enum GridAggregate
{
    None,
    Sum,
    Avg,
    Min,
    Max,
    Count,
}

/// <summary>Kolonun filtre türü: metin kutusu, değerlerden seçim (set) ya da tarih aralığı.</summary>
public enum CalsalorColFilterKind
{
    Text,
    Set,
    Date,
}

/// <summary>Grid etiketlerini (ör. uygulamanın localizer'ından) veren kaynak.</summary>
public interface ICalsalorGridEtiketKaynagi
{
    CalsalorGridEtiketleri Getir();
}

/// <summary>Diyalog etiketlerini (ör. uygulamanın localizer'ından) veren kaynak.</summary>
public interface ICalsalorDiyalogEtiketKaynagi
{
    CalsalorDiyalogEtiketleri Getir();
}
