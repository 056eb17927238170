namespace Erp.BorcKapama;

/// <summary>Geri alma satńĪrńĪ sonucu.</summary>
public enum GeriAlmaDurumu
{
    /// <summary>Kapama geri alńĪndńĪ.</summary>
    GeriAlindi,
    /// <summary>Geri alma sonrasńĪ dońürulama beklenenle uyuŇümadńĪ.</summary>
    DogrulamaFarki,
    /// <summary>SatńĪr atlandńĪ.</summary>
    Atlandi,
    /// <summary>Geri alma baŇüarńĪsńĪz oldu.</summary>
    Basarisiz,
}
