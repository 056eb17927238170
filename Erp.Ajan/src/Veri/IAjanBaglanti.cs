namespace Erp.Ajan.Veri;

/// <summary>
/// Ajanın ERP veritabanına bağlantı katmanı.
/// </summary>
public interface IAjanBaglanti
{
    /// <summary>
    /// ERP veritabanının bağlantı dizesi.
    /// </summary>
    string BaglantiDizesi { get; }
}
