/*
 * Builds the Turkish password-reset e-mail and short message from options, user and link, and
 * registers ready-made HTTP senders for them. Sifirlama yields a CalsalorEposta whose HTML body
 * holds encoded values and whose text body holds raw ones; SifirlamaMesaji yields plain text for
 * phone messages. The registration extensions read configuration, register nothing and return
 * false when a required key is missing, and otherwise add a named HttpClient plus a singleton
 * sender that later resolves that client by the same name. Each sender POSTs one JSON payload per
 * call and throws on a non-success status.
 */
#pragma warning disable CS1591
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calsalor.Blazor.Auth;

/// <summary>
/// Parola sıfırlama e-postasını hazırlar: Türkçe konu + HTML + düz metin gövde.
/// Gönderim taşıyıcı bağımsız <see cref="CalsalorEposta"/> nesnesi olarak üretilir; e-posta istemcisi
/// (örn. Calsalor.ErpPosta <c>ErpPosta:BaseUrl</c> + <c>ErpPosta:ApiKey</c>) uygulama tarafında kaydedilir.
/// </summary>
public static class CalsalorKimlikEpostalari
{
    /// <summary>Sıfırlama bağlantısı için e-posta (HTML + düz metin).</summary>
    public static CalsalorEposta Sifirlama(CalsalorKimlikSecenekleri s, CalsalorKullanici k, string baglanti, string? uygulamaAdi = null)
    {
        // A null, empty or whitespace-only full name falls back to the user name.
        var ad = string.IsNullOrWhiteSpace(k.AdSoyad) ? k.KullaniciAdi : k.AdSoyad;
        // Only null falls back to the options value; an empty string passed in still overrides it.
        var app = uygulamaAdi ?? s.UygulamaAdi;
        // Encoded copies are for the HTML body only, so names or links containing markup
        // characters cannot break the layout; the text body keeps the raw values.
        var appH = WebUtility.HtmlEncode(app);
        var adH = WebUtility.HtmlEncode(ad);
        // The cast truncates: a lifetime of 90 minutes 45 seconds gives TotalMinutes 90.75, shown
        // as 90.
        var dk = (int)s.SifirlamaJetonuOmru.TotalMinutes;
        // Encoding the href turns & into &amp;, which browsers decode back, so query strings in
        // the link survive.
        var linkH = WebUtility.HtmlEncode(baglanti);

        var html = $"""
            <div style="font-family:Inter,Segoe UI,Arial,sans-serif;background:#f4f5fb;padding:32px 12px">
              <div style="max-width:480px;margin:0 auto;background:#fff;border:1px solid #e5e7eb;border-radius:14px;padding:32px">
                <div style="font-size:13px;font-weight:600;letter-spacing:.04em;color:#4f46e5;text-transform:uppercase">{appH}</div>
                <h1 style="font-size:20px;margin:12px 0 8px;color:#111827">Parola sıfırlama</h1>
                <p style="font-size:14px;line-height:1.6;color:#374151;margin:0 0 20px">Merhaba {adH}, hesabınız için parola sıfırlama isteği aldık. Yeni parolanızı belirlemek için aşağıdaki düğmeye tıklayın.</p>
                <a href="{linkH}" style="display:inline-block;background:#4f46e5;color:#fff;text-decoration:none;font-weight:600;font-size:14px;padding:12px 22px;border-radius:10px">Parolamı sıfırla</a>
                <p style="font-size:12px;line-height:1.6;color:#6b7280;margin:24px 0 0">Bağlantı {dk} dakika geçerlidir ve yalnız bir kez kullanılabilir. Bu isteği siz yapmadıysanız e-postayı yok sayın; parolanız değişmez.</p>
              </div>
            </div>
            """;

        var text = $"""
            {app} — Parola sıfırlama

            Merhaba {ad},
            yeni parolanızı belirlemek için bağlantıyı açın ({dk} dakika geçerli, tek kullanımlık):
            {baglanti}

            Bu isteği siz yapmadıysanız e-postayı yok sayın; parolanız değişmez.
            """;

        // The message goes to the user's e-mail address, with the app name also prefixed in the
        // subject.
        return new CalsalorEposta(k.Eposta, $"{app} — parola sıfırlama", html, text);
    }

    /// <summary>SMS/WhatsApp için kısa mesaj (sıfırlama bağlantısıyla).</summary>
    public static string SifirlamaMesaji(CalsalorKimlikSecenekleri s, CalsalorKullanici k, string baglanti, string? uygulamaAdi = null)
    {
        var ad = string.IsNullOrWhiteSpace(k.AdSoyad) ? k.KullaniciAdi : k.AdSoyad;
        var app = uygulamaAdi ?? s.UygulamaAdi;
        var dk = (int)s.SifirlamaJetonuOmru.TotalMinutes;
        // Plain text, so nothing is encoded; the values appear exactly as given.
        return $"*{app}* — parola sıfırlama\n\n" +
               $"Merhaba {ad}, yeni parolanızı belirlemek için bağlantıyı açın ({dk} dakika geçerli, tek kullanımlık):\n{baglanti}\n\n" +
               "Bu isteği siz yapmadıysanız mesajı yok sayın; parolanız değişmez.";
    }
}

/// <summary>Hazır e-posta/mesaj gönderici kaydı — config değerleriyle DI'a bağlanır (yoksa false).</summary>
public static class CalsalorHazirGondericiler
{
    /// <summary>Calsalor.ErpPosta taşıyıcı üzerinden <see cref="ICalsalorEpostaGonderici"/> kaydeder (<c>ErpPosta:BaseUrl</c> + <c>ErpPosta:ApiKey</c>).</summary>
    public static bool AddCalsalorPostaEposta(this IServiceCollection services, IConfiguration config)
    {
        var baseUrl = config["ErpPosta:BaseUrl"];
        var apiKey = config["ErpPosta:ApiKey"];
        // Whitespace-only values count as missing, and nothing is registered in that case.
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(apiKey)) return false;
        var amac = config["ErpPosta:SifirlamaAmaci"];
        // An empty or absent purpose setting falls back to the default value.
        if (string.IsNullOrEmpty(amac)) amac = "password-reset";

        services.AddHttpClient("CalsalorPostaEpostaGonderici", c =>
        {
            // Forcing exactly one trailing slash keeps any path in the base address: without it, a
            // base ending in /posta would have that segment replaced when the relative api/v1/send
            // is resolved.
            c.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
            c.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
            c.Timeout = TimeSpan.FromSeconds(30);
        });
        // TryAdd leaves an already registered sender in place, yet the method still returns true.
        services.TryAddSingleton<ICalsalorEpostaGonderici>(sp =>
            new CalsalorPostaEpostaGonderici(sp.GetRequiredService<IHttpClientFactory>(), amac));
        return true;
    }

    /// <summary>Calsalor.WApi taşıyıcı üzerinden <see cref="ICalsalorMesajGonderici"/> kaydeder (<c>WApi:BaseUrl</c> + <c>WApi:ApiKey</c> + <c>WApi:SessionId</c>).</summary>
    public static bool AddCalsalorWApiMesaj(this IServiceCollection services, IConfiguration config)
    {
        var baseUrl = config["WApi:BaseUrl"];
        var apiKey = config["WApi:ApiKey"];
        var sid = config["WApi:SessionId"];
        // A missing or non-GUID session id also fails the check, because Guid.TryParse returns
        // false for it.
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(apiKey) || !Guid.TryParse(sid, out var oturumId)) return false;

        services.AddHttpClient("CalsalorWApiMesajGonderici", c =>
        {
            c.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
            c.DefaultRequestHeaders.Add("X-API-Key", apiKey);
            c.Timeout = TimeSpan.FromSeconds(30);
        });
        // The parsed session id is fixed into the singleton, so every message uses that one
        // session.
        services.TryAddSingleton<ICalsalorMesajGonderici>(sp =>
            new CalsalorWApiMesajGonderici(sp.GetRequiredService<IHttpClientFactory>(), oturumId));
        return true;
    }
}

/// <summary>
/// <see cref="ICalsalorEpostaGonderici"/> hazırı — Calsalor.ErpPosta (Posta) V1 API ile OTOMATİK gönderim
/// (<c>POST /api/v1/send</c>, X-Api-Key). <c>Idempotency-Key</c> her çağrıda üretilir.
/// </summary>
public sealed class CalsalorPostaEpostaGonderici(IHttpClientFactory fabrika, string amac) : ICalsalorEpostaGonderici
{
    public async Task GonderAsync(CalsalorEposta e, CancellationToken ct = default)
    {
        // The name must match the one registered in AddCalsalorPostaEposta for the base address,
        // key header and timeout to apply.
        var http = fabrika.CreateClient("CalsalorPostaEpostaGonderici");
        using var istek = new HttpRequestMessage(HttpMethod.Post, "api/v1/send")
        {
            Content = JsonContent.Create(new
            {
                kaynak = amac,
                alici = e.Alici,
                konu = e.Konu,
                htmlGovde = e.HtmlGovde,
                metinGovde = e.MetinGovde,
            }),
        };
        // A new key is made on every call, so sending the same message twice produces two distinct
        // keys.
        istek.Headers.Add("Idempotency-Key", Guid.NewGuid().ToString("N"));
        using var r = await http.SendAsync(istek, ct);
        // A non-2xx reply throws HttpRequestException; the response body is not read.
        r.EnsureSuccessStatusCode();
    }
}

/// <summary>
/// <see cref="ICalsalorMesajGonderici"/> hazırı — Calsalor.WApi WhatsApp API'sine OTOMATİK gönderim:
/// <c>POST /api/sessions/{id}/messages/send-text</c>, başlık X-API-Key.
/// </summary>
public sealed class CalsalorWApiMesajGonderici(IHttpClientFactory fabrika, Guid oturumId) : ICalsalorMesajGonderici
{
    public async Task GonderAsync(string telefon, string metin, CancellationToken ct = default)
    {
        var http = fabrika.CreateClient("CalsalorWApiMesajGonderici");
        // The GUID appears in its default hyphenated form in the path, and the phone number is
        // sent unchanged.
        using var r = await http.PostAsJsonAsync($"api/sessions/{oturumId}/messages/send-text", new { to = telefon, body = metin }, ct);
        r.EnsureSuccessStatusCode();
    }
}
