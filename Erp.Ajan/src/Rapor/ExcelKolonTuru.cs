namespace Erp.Ajan.Rapor;

/// <summary>Sütunun içeriği.</summary>
public enum ExcelKolonTuru { Metin, Sayi, Tutar, Tarih, TarihSaat, Tamsayi }
