/*
 * Every request goes through GonderAsync, which builds the URL, adds the product and secret
 * headers, and turns transport failures, non-2xx responses and unreadable bodies into
 * ErpOnayHatasi. BaslatAsync converts those errors into a fallback result. DurumAsync and
 * IptalAsync let them propagate, and TestEtAsync reports them as a failed test. Settings are
 * requested from the provider on every call.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Erp.Onay.Istemci;

/// <summary>
/// Onay servisinin (LogoSurec) HTTP istemcisi: "erp-onay" adlı HttpClient ile süreç başlatır, durumunu
/// okur, iptal eder ve bağlantıyı test eder. Ürün ve ürün sırrı her isteğe başlık olarak gider; 2xx
/// dışı yanıt gövdesindeki "hata" ile ErpOnayHatasi olur.
/// </summary>
public sealed class ErpOnayIstemcisi(
    IHttpClientFactory fabrika, IErpOnayAyarSaglayici ayarlar, ILogger<ErpOnayIstemcisi> log) : IErpOnayIstemcisi
{
    /// <summary>Servisin ve webhook gövdesinin JSON kuralları (camelCase, büyük/küçük harf duyarsız).</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// LogoSurec seçili değilse onay uygulama içindedir. Servise ulaşılamaz, yetki vermez ya da isteği
    /// reddederse fırlatmaz; onay uygulama içine düşer ve nedeni sonuçta döner.
    /// </summary>
    public async Task<OnayBaslatSonucu> BaslatAsync(OnayBaslatIstegi istek, CancellationToken ct = default)
    {
        var a = await ayarlar.GetirAsync(ct);
        // When another mode is selected, the result carries no fallback reason.
        if (a.Mod != OnayModu.LogoSurec) return new OnayBaslatSonucu(OnayBaslatTuru.GeriDusmeyenUygulamaOnayi);
        // When LogoSurec is selected but incomplete, no request is sent and the reason is
        // YapilandirmaEksik.
        if (!a.LogoSurecHazir)
            return new OnayBaslatSonucu(OnayBaslatTuru.UygulamaIciOnay, null, GeriDusmeNedeni.YapilandirmaEksik,
                "LogoSurec adresi, ürünü ya da ürün sırrı tanımlı değil.");
        try
        {
            var surec = await GonderAsync<SurecDurumu>(a, HttpMethod.Post, "api/surecler", istek, ct);
            return new OnayBaslatSonucu(OnayBaslatTuru.LogoOnayi, surec);
        }
        catch (ErpOnayHatasi ex)
        {
            // A null code (no response or a timeout) or 503 maps to Erisilemiyor, and 401 maps to
            // Yetkisiz. 404, and a 2xx whose body could not be read, map to IstekHatasi.
            // Cancellation by the caller is not an ErpOnayHatasi and escapes this method.
            var neden = ex.HttpKodu switch
            {
                null or >= 500 => GeriDusmeNedeni.Erisilemiyor,
                401 or 403 => GeriDusmeNedeni.Yetkisiz,
                _ => GeriDusmeNedeni.IstekHatasi
            };
            log.LogWarning(ex, "LogoSurec süreci başlatılamadı ({Neden}); onay uygulama içinde.", neden);
            return new OnayBaslatSonucu(OnayBaslatTuru.UygulamaIciOnay, null, neden, ex.Message);
        }
    }

    /// <summary>
    /// Unlike BaslatAsync, incomplete settings throw here.
    /// </summary>
    public async Task<SurecDurumu> DurumAsync(int surecId, CancellationToken ct = default)
        => await GonderAsync<SurecDurumu>(await HazirAyarAsync(ct), HttpMethod.Get, $"api/surecler/{surecId}", null, ct);

    public async Task<SurecDurumu> IptalAsync(int surecId, string? gerekce = null, CancellationToken ct = default)
        => await GonderAsync<SurecDurumu>(await HazirAyarAsync(ct), HttpMethod.Post, $"api/surecler/{surecId}/iptal",
            new { gerekce }, ct);

    public async Task<OnayBaglantiTesti> TestEtAsync(CancellationToken ct = default)
    {
        try
        {
            // HazirAyarAsync runs inside the try block, so missing settings give a failed test
            // rather than an exception. Null templates become an empty list.
            var b = await GonderAsync<ServisBilgisiYaniti>(await HazirAyarAsync(ct), HttpMethod.Get, "api/bilgi", null, ct);
            return new OnayBaglantiTesti(true, b.Urun, b.Sablonlar ?? []);
        }
        catch (ErpOnayHatasi ex)
        {
            return new OnayBaglantiTesti(false, Mesaj: ex.Message);
        }
    }

    private async Task<ErpOnayAyarlari> HazirAyarAsync(CancellationToken ct)
    {
        var a = await ayarlar.GetirAsync(ct);
        // GonderAsync dereferences TabanAdres with !, so it is reached only after this check or
        // BaslatAsync's own LogoSurecHazir test.
        return a.LogoSurecHazir ? a : throw new ErpOnayHatasi("LogoSurec adresi, ürünü ya da ürün sırrı tanımlı değil.");
    }

    private async Task<T> GonderAsync<T>(ErpOnayAyarlari a, HttpMethod yontem, string yol, object? govde, CancellationToken ct)
    {
        using var istek = new HttpRequestMessage(yontem, new Uri(new Uri(a.TabanAdres!.TrimEnd('/') + "/"), yol));
        istek.Headers.Add("X-Erp-Onay-Urun", a.Urun);
        istek.Headers.Add("X-Erp-Onay-Anahtar", a.UrunSirri);
        if (govde is not null) istek.Content = JsonContent.Create(govde, options: Json);

        HttpResponseMessage yanit;
        // A client timeout arrives as TaskCanceledException while the caller's token is not
        // cancelled. Real cancellation is rethrown unchanged.
        try { yanit = await fabrika.CreateClient("erp-onay").SendAsync(istek, ct); }
        catch (HttpRequestException ex) { throw new ErpOnayHatasi("LogoSurec'e ulaşılamadı: " + ex.Message, null, ex); }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        { throw new ErpOnayHatasi("LogoSurec zamanında yanıt vermedi.", null, ex); }

        using (yanit)
        {
            var kod = (int)yanit.StatusCode;
            if (!yanit.IsSuccessStatusCode)
            {
                // The error body is read on a best-effort basis. A body that is not JSON gives the
                // generic message with the status code.
                ErpOnayHataGovdesi? h = null;
                try { h = await yanit.Content.ReadFromJsonAsync<ErpOnayHataGovdesi>(Json, ct); }
                catch (JsonException) { }
                throw new ErpOnayHatasi(h?.Hata ?? $"LogoSurec HTTP {kod} döndü.", kod);
            }
            try
            {
                // A JSON null body is also an error, and it carries the status code.
                return await yanit.Content.ReadFromJsonAsync<T>(Json, ct)
                    ?? throw new ErpOnayHatasi("LogoSurec boş yanıt döndü.", kod);
            }
            catch (JsonException ex) { throw new ErpOnayHatasi($"LogoSurec yanıtı okunamadı (HTTP {kod}).", kod, ex); }
        }
    }
}
