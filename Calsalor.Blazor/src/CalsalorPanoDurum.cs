namespace Calsalor.Blazor;

/// <summary>Pano kartının gövde durumu.</summary>
public enum CalsalorPanoDurum
{
    Hazir,
    Yukleniyor,
    Bos,
    Hata,
}
