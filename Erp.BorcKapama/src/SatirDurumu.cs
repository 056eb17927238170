namespace Erp.BorcKapama;

/// <summary>Kapama akńĪŇüńĪnda bir satńĪrńĪn sonucu.</summary>
public enum SatirDurumu
{
    /// <summary>SatńĪr kapatńĪldńĪ.</summary>
    Kapandi,
    /// <summary>SatńĪrda deńüiŇüiklik olmadńĪ.</summary>
    Degismedi,
    /// <summary>SatńĪr beklenenle uyuŇümuyor.</summary>
    Uyusmuyor,
    /// <summary>Beklenmeyen bir durum oluŇütu.</summary>
    Beklenmeyen,
    /// <summary>ńįŇülem baŇüarńĪsńĪz oldu.</summary>
    Basarisiz,
    /// <summary>SatńĪr atlandńĪ.</summary>
    Atlandi,
}
