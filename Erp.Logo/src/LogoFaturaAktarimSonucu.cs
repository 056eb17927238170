using System.Collections.Generic;

namespace Erp.Logo;

/// <summary>
/// İrsaliyelerden fatura üretme sonucu; üretilen faturanın toplamları kaynak irsaliyelerin
/// toplamlarıyla birlikte tutulur.
/// </summary>
/// <param name="Basarili">Üretim ve denetim başarılı oldu mu?</param>
/// <param name="FaturaRef">Yaratılan faturanın başlığı; fatura yaratılmadıysa yok.</param>
/// <param name="FaturaNo">Belgenin görünür numarası.</param>
/// <param name="Yontem">Kullanılan üretim yöntemi.</param>
/// <param name="Net">Yaratılan faturanın net toplamı.</param>
/// <param name="Kdv">Yaratılan faturanın KDV tutarı.</param>
/// <param name="Brut">Yaratılan faturanın brüt toplamı.</param>
/// <param name="IrsaliyeNet">Kaynak irsaliyelerin toplam Net'i.</param>
/// <param name="IrsaliyeKdv">Kaynak irsaliyelerin toplam KDV'si.</param>
/// <param name="IrsaliyeBrut">Kaynak irsaliyelerin toplam Brüt'ü.</param>
/// <param name="Denetimler">Yapılan denetimleri açıklayan kayıtlar.</param>
/// <param name="Uyarilar">Üretim sırasında toplanan uyarılar.</param>
/// <param name="GeriAlindi">Üretilen kayıt geri alındı mı?</param>
/// <param name="Hata">Üretimin nerede durduğu; başarıda boş.</param>
/// <param name="BaslikProjesi">Yaratılan faturanın başlığındaki proje kodu.</param>
/// <param name="BaslikProjesiKaynagi">Başlık proje değerinin kaynağı; yoksa null.</param>
public sealed record LogoFaturaSonucu(
    bool Basarili,
    int? FaturaRef,
    string? FaturaNo,
    string Yontem,
    decimal Net,
    decimal Kdv,
    decimal Brut,
    decimal IrsaliyeNet,
    decimal IrsaliyeKdv,
    decimal IrsaliyeBrut,
    IReadOnlyList<string> Denetimler,
    IReadOnlyList<string> Uyarilar,
    bool GeriAlindi,
    string? Hata,
    string? BaslikProjesi = null,
    string? BaslikProjesiKaynagi = null);

/// <summary>
/// İrsaliyelerden üretilmiş bir faturayı geri alma sonucu.
/// </summary>
public sealed record LogoFaturaGeriAlmaSonucu(
    bool Basarili,
    string Sonuc,
    IReadOnlyList<LogoIrsaliyeDurumu> Irsaliyeler,
    IReadOnlyList<string> Denetimler,
    string? Hata)
{
    /// <summary>
    /// Sonuc holds one of these four strings. Their values are English words, so the text stays the
    /// same whatever language the code uses.
    /// </summary>
    public const string Silindi = "deleted";
    /// <summary>
    /// Use this when the invoice is voided instead of removed.
    /// </summary>
    public const string IptalEdildi = "cancelled";
    /// <summary>
    /// Use this when there was no invoice to undo. This is distinct from Basarisiz, which records
    /// an undo that was attempted and did not complete.
    /// </summary>
    public const string Yok = "missing";
    /// <summary>
    /// Pair this with Basarili false and a Hata message saying where the undo stopped.
    /// </summary>
    public const string Basarisiz = "failed";
}
