namespace Erp.Update.Client;

/// <summary>
/// Sağlık kapısının sonucu: çalışan dağıtımın bildirdiği sürüm (ve ürün) beklenenle uyuşuyor mu.
/// </summary>
/// <param name="Saglikli">Kapı geçildi mi.</param>
/// <param name="Sebep">Reddin kodu (<see cref="SaglikDegerlendirme.SebepSurumUyusmuyor"/> …); geçildiyse null.</param>
/// <param name="GorulenSurum">Görülen sürüm (bulunamadıysa null).</param>
/// <param name="GorulenUrun">Görülen <c>urun</c> alanı (yoksa null).</param>
/// <param name="Uyari">Kapı geçildi ama ürün denetlenemediyse
/// <see cref="SaglikDegerlendirme.UyariUrunAlaniYok"/>.</param>
public sealed record SaglikSonucu(bool Saglikli, string? Sebep, string? GorulenSurum,
    string? GorulenUrun = null, string? Uyari = null)
{
    /// <summary>Kapı geçildi: sürüm beklenene uydu (ürün denetimi istenmemiş ya da
    /// <c>urun</c> alanı yoktu — ikincisi <see cref="Uyari"/> ile ayrılır).</summary>
    public static SaglikSonucu Tamam(string? gorulenSurum, string? gorulenUrun = null, string? uyari = null)
        => new(true, null, gorulenSurum, gorulenUrun, uyari);

    /// <summary>
    /// A rejection never carries a warning; the warning field is only used by Tamam.
    /// </summary>
    public static SaglikSonucu Red(string sebep, string? gorulenSurum = null, string? gorulenUrun = null)
        => new(false, sebep, gorulenSurum, gorulenUrun, null);
}
