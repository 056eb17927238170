namespace Erp.Ajan.Lisans;

/// <summary>Kurulumun otomatik kaydının durumu.</summary>
public enum OtomatikKayitDurumu { Kapali, Bilinmiyor, Bekliyor, Hazir, Iptal, Ulasilamadi }
