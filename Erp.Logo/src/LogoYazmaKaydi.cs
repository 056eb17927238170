namespace Erp.Logo;

/// <summary>Bir Logo yazma girişiminin defterdeki durumu.</summary>
public enum LogoYazmaDurumu
{
    /// <summary>Logo belgeyi oluşturdu.</summary>
    Yazildi,

    /// <summary>Logo mevcut belgeyi güncelledi.</summary>
    Guncellendi,

    /// <summary>Logo belgeyi sildi/iptal etti.</summary>
    Silindi,

    /// <summary>Logo belgeyi zaten bulundurdu; tablo değişmedi.</summary>
    ZatenVar_NoOp,

    /// <summary>Aynı anahtarla önceki koşum başarıyla bitmişti; tekrar GÖNDERİLMEDİ.</summary>
    Atlandi_Idempotent,

    /// <summary>Geçici hata — yeniden denenebilir.</summary>
    GeciciHata,

    /// <summary>Yapısal red — yeniden gönderilmemeli.</summary>
    KaliciHata,

    /// <summary>Yazma deftere açıldı, Logo'ya gönderiliyor; sonucu henüz bilinmiyor.</summary>
    Basladi,
}

/// <summary>
/// Bir Logo yazma girişiminin defterdeki biçimi.
/// </summary>
/// <param name="Id">Kayıt kimliği.</param>
/// <param name="Anahtar">Çağıranın verdiği SHA-256 anahtarı (benzersiz).</param>
/// <param name="Kaynak">Yazmanın kaynağı.</param>
/// <param name="KaynakAnahtari">Kaynaktaki kaydın anahtarı.</param>
/// <param name="Varlik">Varlık.</param>
/// <param name="Kanal">Hangi Logo API'si konuştu.</param>
/// <param name="Firma">Firma numarası.</param>
/// <param name="Durum">Durum.</param>
/// <param name="KayitNo">Yazılan Logo belgesinin kayıt numarası.</param>
/// <param name="Hata">Son başarısız denemenin hatası.</param>
/// <param name="DenemeSayisi">Kaçıncı kez denendiği.</param>
/// <param name="Kullanici">Yazmayı yapan Logo kullanıcısı.</param>
/// <param name="OlusmaUtc">İlk kayıt anı.</param>
/// <param name="GuncellemeUtc">Son güncelleme anı.</param>
public sealed record LogoYazmaKaydi(
    long Id,
    string Anahtar,
    string Kaynak,
    string KaynakAnahtari,
    string Varlik,
    string Kanal,
    int Firma,
    LogoYazmaDurumu Durum,
    string? KayitNo,
    string? Hata,
    int DenemeSayisi,
    string? Kullanici,
    DateTimeOffset OlusmaUtc,
    DateTimeOffset GuncellemeUtc)
{
    /// <summary>Durum başarılı bir yazmayı gösteriyor mu.</summary>
    public bool BasariliMi => LogoYazmaDurumlari.BasariliMi(Durum);
}
