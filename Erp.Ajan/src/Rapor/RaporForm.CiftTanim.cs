/*
 * Declares the value kinds for Excel columns: text, number, date and date-time.
 */
namespace Erp.Ajan.Rapor;

public enum ExcelKolonTuru { Metin, Sayi, Tarih, TarihSaat }
