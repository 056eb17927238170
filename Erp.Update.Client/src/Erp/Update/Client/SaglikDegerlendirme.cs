using System.Text.Json;
using ObtaZa.Core.Api;

namespace Erp.Update.Client;

/// <summary>
/// Sağlık kapısının <b>saf</b> kısmı: <c>/healthz</c> çıktısı ile beklenen sürüm (ve ürün)
/// karşılaştırılır. Ulaşılamayan ya da anlaşılamayan yanıt kapalı red olarak döner.
/// </summary>
public static class SaglikDegerlendirme
{
    /// <summary>Red kodları.</summary>
    public const string SebepUlasilamadi = "healthz_unreachable";
    public const string SebepHttp = "healthz_http_"; // + HTTP kodu
    public const string SebepGovde = "healthz_bad_body";
    public const string SebepDurum = "healthz_status_"; // + status değeri
    public const string SebepSurumUyusmuyor = "version_mismatch";
    /// <summary>Yanıtta <c>urun</c> alanı var ama beklenen ürünle uyuşmuyor.</summary>
    public const string SebepUrunUyusmuyor = "app_mismatch";
    /// <summary>Kapı geçildi ama yanıtta <c>urun</c> alanı yoktu; ürün denetlenemedi.</summary>
    public const string UyariUrunAlaniYok = "app_field_missing";

    /// <summary>
    /// <paramref name="httpKod"/> null iken yoklama hiç yanıt almadı demektir (ağ hatası/iptal):
    /// kapalı red döner. <paramref name="beklenenUrun"/> boşsa ürün denetimi yapılmaz.
    /// </summary>
    public static SaglikSonucu Degerlendir(int? httpKod, string? govde, string beklenenSurum,
        string? beklenenUrun = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(beklenenSurum);
        // A null code means no response was received at all, which gives a closed rejection rather
        // than a pass.
        if (httpKod is null) return SaglikSonucu.Red(SebepUlasilamadi);
        // Invariant culture keeps the code as plain digits, for example "healthz_http_503".
        if (httpKod != 200) return SaglikSonucu.Red(SebepHttp + httpKod.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (string.IsNullOrWhiteSpace(govde)) return SaglikSonucu.Red(SebepGovde);

        string? status, surum, app;
        try
        {
            using var json = JsonDocument.Parse(govde);
            // A valid JSON value that is not an object, such as an array or string, also counts as
            // a bad body.
            if (json.RootElement.ValueKind != JsonValueKind.Object) return SaglikSonucu.Red(SebepGovde);
            status = Metin(json.RootElement, "durum");
            surum = Metin(json.RootElement, "surum");
            app = Metin(json.RootElement, "urun");
        }
        catch (JsonException)
        {
            return SaglikSonucu.Red(SebepGovde);
        }

        if (string.IsNullOrWhiteSpace(status) || string.IsNullOrWhiteSpace(surum))
            return SaglikSonucu.Red(SebepGovde); // iki zorunlu üyeden biri yok

        // Ürün önce denetlenir: farklı ürün, sürüm uyuşmazlığı olarak raporlanmaz.
        string? urunUyari = null;
        // Product mismatch is checked before status and version, so a different product answering
        // "ok" is reported as app_mismatch and not version_mismatch.
        if (!string.IsNullOrWhiteSpace(beklenenUrun))
        {
            // A missing app field only warns, so older deployments without the field can still
            // pass the gate.
            if (string.IsNullOrWhiteSpace(app))
                urunUyari = UyariUrunAlaniYok; // alan yok — yalnız uyarı
            else if (!UrunEsitMi(app, beklenenUrun))
                return SaglikSonucu.Red(SebepUrunUyusmuyor, surum, app); // farklı ürün — red
        }

        // Yalnız "ok" durumu kapıyı geçirir.
        if (!string.Equals(status, "ok", StringComparison.OrdinalIgnoreCase))
            return SaglikSonucu.Red(SebepDurum + status, surum, app);

        // Reaching here requires status "ok" in any letter case and a matching version.
        if (!SurumEsitMi(surum, beklenenSurum)) return SaglikSonucu.Red(SebepSurumUyusmuyor, surum, app);
        return SaglikSonucu.Tamam(surum, app, urunUyari);
    }

    /// <summary>Ürün denetimi: iki taraf da boş olmamalı; kırpılıp büyük/küçük harf
    /// duyarsız karşılaştırılır.</summary>
    public static bool UrunEsitMi(string? gorulen, string beklenen)
        => !string.IsNullOrWhiteSpace(gorulen)
            && !string.IsNullOrWhiteSpace(beklenen)
            && string.Equals(gorulen.Trim(), beklenen.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>İki taraf da sürüm olarak çözülebiliyorsa sayısal karşılaştırılır; aksi halde
    /// kırpılmış dizgiler büyük/küçük harf duyarsız karşılaştırılır.</summary>
    public static bool SurumEsitMi(string? gorulen, string beklenen)
    {
        // Numeric comparison applies only when both sides parse; if either one fails, both fall
        // back to trimmed, case-insensitive text comparison.
        if (VersionSort.TryCompute(gorulen, out var a) && VersionSort.TryCompute(beklenen, out var b))
            return a == b;
        return string.Equals(gorulen?.Trim(), beklenen?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A member that is not a string, such as a numeric version, reads as null and then fails as a
    /// bad body.
    /// </summary>
    private static string? Metin(JsonElement kok, string ad)
        => kok.TryGetProperty(ad, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
}
