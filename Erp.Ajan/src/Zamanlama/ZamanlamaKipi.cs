namespace Erp.Ajan.Zamanlama;

/// <summary>Ajanın bir işi ne sıklıkta koşturduğu.</summary>
public enum ZamanlamaKipi : byte
{
    /// <summary>Her N dakikada bir.</summary>
    Aralik = 0,
    /// <summary>Her gün, belirli saatte.</summary>
    Gunluk = 1,
    /// <summary>Haftanın belirli günleri, belirli saatte.</summary>
    Haftalik = 2,
    /// <summary>Ayın belirli günleri, belirli saatte.</summary>
    Aylik = 3,
}
