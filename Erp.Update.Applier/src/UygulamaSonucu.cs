namespace Erp.Update.Applier;

public enum UygulamaSonucu
{
  /// <summary>yapılacak güncelleme yok</summary>
  YapilacakYok = 0,
  /// <summary>indir + yerine al tamam, sağlık kapısı geçti</summary>
  Uygulandi,
  /// <summary>takas başarısız → önceki sürüm geri yüklendi</summary>
  GeriAlindi,
  /// <summary>tehlikeli: ne takas tamam ne geri alma. Servis DURMUŞ da olabilir — insan müdahalesi gerekir</summary>
  GeriAlmaBasarisiz,
  /// <summary>hedef deploy-managed işaretli</summary>
  AtlandiDeployManaged,
  /// <summary>cihaz kimliği yok</summary>
  KimlikYok,
  /// <summary>
  /// Hata is returned for failures before any file was replaced, after attempting a service restart
  /// where it had been stopped.
  /// </summary>
  Hata
}
