namespace Erp.BorcKapama;

/// <summary>
/// Raporda ayrı bir bölüm olarak listelenen sorunlu satırlar.
/// </summary>
/// <param name="CariKodu">Alacağın cari hesap kodu (yoksa boş).</param>
/// <param name="CariUnvan">Alacağın cari unvanı (yoksa boş).</param>
/// <param name="AlacakRef">İncelenen alacağın LOGICALREF'i.</param>
/// <param name="Durum">Durumun sınıfı.</param>
/// <param name="Aciklama">Kullanıcıya gösterilecek açıklama.</param>
public sealed record SorunSatiri(
    string CariKodu,
    string CariUnvan,
    long AlacakRef,
    SatirDurumu Durum,
    string Aciklama);
