namespace Erp.BorcKapama;

/// <summary>Geri alma satırı sonucu.</summary>
public enum GeriAlmaDurumu
{
    /// <summary>Kapama geri alındı.</summary>
    GeriAlindi,
    /// <summary>Geri alma sonrası doğrulama beklenenle uyuşmadı.</summary>
    DogrulamaFarki,
    /// <summary>Satır atlandı.</summary>
    Atlandi,
    /// <summary>Geri alma başarısız oldu.</summary>
    Basarisiz,
}
