namespace Erp.Ajan.Kontrol;

/// <summary>Denetimin o anki sonucu.</summary>
public enum KontrolDurumu { Tamam, Uyari, Eksik, Bilgi }
