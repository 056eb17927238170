namespace Erp.Update.Applier;

public enum ServisDurumu { Bilinmiyor, Yok, Durduruldu, Calisiyor, Gecis }

public interface IServisDenetimi
{
  /// <summary>
  /// Yok means the service is not installed; the applier then reports service_missing without
  /// stopping anything.
  /// </summary>
  ServisDurumu Durum(string servisAdi);
  string? Yapilandirma(string servisAdi);
  bool Durdur(string servisAdi, TimeSpan bekle);
  bool Baslat(string servisAdi, TimeSpan bekle);

  /// <summary>Hedef klasördeki verilen adlı süreçleri kapatır; kapatılan sayıyı döndürür.</summary>
  int SurecleriKapat(string klasor, string surecAdi);
}
