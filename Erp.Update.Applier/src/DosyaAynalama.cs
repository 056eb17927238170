namespace Erp.Update.Applier;

/// <summary>
/// <c>robocopy.exe</c> argümanları: yedek (hedef → yedek) ve aynalama (paket/yedek → hedef).
/// Kuruluma özgü dosyalar aynalamada silinmez, üzerine yazılmaz.
/// </summary>
public static class DosyaAynalama
{
    /// <summary>Pakette bulunmayan ama hedefte kalması gereken kurulum dosyaları.</summary>
    private static readonly string[] Korunanlar = ["listen-url.txt", UygulayiciAyarlari.DeployIsaretcisi];

    /// <summary>Kilitli dosyada sonsuz deneme olmasın; çıktı kısa tutulur.</summary>
    private static readonly string[] Ortak = ["/R:2", "/W:2", "/NP", "/NFL", "/NDL"];

    /// <summary><paramref name="kaynak"/> klasörünü <paramref name="hedef"/>'e aynalar (fazlalar silinir).</summary>
    public static string[] Argumanlar(string kaynak, string hedef) =>
        [kaynak, hedef, "/MIR", "/XF", .. Korunanlar, .. Ortak];

    /// <summary>Kurulu dosyaların tamamını yedek klasörüne kopyalar.</summary>
    public static string[] YedekArgumanlari(string hedef, string yedek) =>
        [hedef, yedek, "/E", .. Ortak];

    /// <summary>robocopy'de 0–7 başarı (kopyalandı/fazla var/eşit), 8 ve üstü hata; eksi kodlar başlatılamadı/zaman aşımı.</summary>
    public static bool BasariliMi(int kod) => kod is >= 0 and < 8;
}
