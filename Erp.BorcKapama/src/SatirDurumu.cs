namespace Erp.BorcKapama;

/// <summary>Kapama akışında bir satırın sonucu.</summary>
public enum SatirDurumu
{
    /// <summary>Satır kapatıldı.</summary>
    Kapandi,
    /// <summary>Satırda değişiklik olmadı.</summary>
    Degismedi,
    /// <summary>Satır beklenenle uyuşmuyor.</summary>
    Uyusmuyor,
    /// <summary>Beklenmeyen bir durum oluştu.</summary>
    Beklenmeyen,
    /// <summary>İşlem başarısız oldu.</summary>
    Basarisiz,
    /// <summary>Satır atlandı.</summary>
    Atlandi,
}
