using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Erp.Logo.Lobjects;

/// <summary>
/// Logo Bridge üzerinden lobjects metod çağırıcı.
/// <para>
/// <c>lobjects.{ad}</c> metodu <c>{adres}/api/agents/{ajanId}/lobjects/{ad}</c> adresine POST edilir.
/// </para>
/// <para>
/// Yazma metodlarında yazma kapısı ve lisans burada denetlenir.
/// </para>
/// </summary>
public sealed class BridgeLobjectsCagirici : ILobjectsCagirici
{
    /// <summary>Bridge HTTP API anahtarının gönderildiği üstbilgi.</summary>
    public const string AnahtarBasligi = "X-Api-Key";

    private const string Onek = "lobjects.";

    private readonly HttpClient _http;
    private readonly ILogoYazmaLisansi _lisans;
    private readonly ILogger<BridgeLobjectsCagirici> _log;

    public BridgeLobjectsCagirici(HttpClient http, ILogoYazmaLisansi lisans, ILogger<BridgeLobjectsCagirici> log)
    {
        _http = http;
        _lisans = lisans;
        _log = log;
    }

    /// <summary>
    /// Bridge için <see cref="HttpClient"/>: bağlantı ömrü 5 dakika, otomatik yönlendirme kapalı,
    /// zaman aşımı 100 saniye.
    /// </summary>
    public static HttpClient IstemciOlustur() => new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        AllowAutoRedirect = false,
    })
    {
        Timeout = TimeSpan.FromSeconds(100),
    };

    /// <inheritdoc />
    /// <remarks>
    /// Bridge'e özgü hata anlamları (HTTP → negatif kod):
    /// 401/403/302 → -32004 (anahtar geçersiz/yetkisiz/gönderilmedi) · 400 → -32602 · 404 → -32601 ·
    /// 503 → ajan bağlı değil/oturum hazır değil (gövde kod taşıyorsa o kod, yoksa -32001) ·
    /// 504 → ajan yanıt vermedi (0; yazmada kör tekrar yapılmamalı) ·
    /// 409 → katalog modu ajanı (-32004) · 422 → Logo reddi (-32004).
    /// </remarks>
    public async Task<JsonElement> CagirAsync(LogoBaglantiAyari a, string metod, object? prm, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(a);

        var yol = Yol(a, metod);

        // ── Yazma metodlarında yazma kapısı ve lisans denetimi. ──
        if (LobjectsOturumYoneticisi.YazmaMi(metod))
        {
            var (izin, neden) = LogoYazmaKapisi.Denetle(a);
            if (!izin)
            {
                _log.LogWarning("Bridge yazma reddedildi ({Metod}, firma {Firma}): {Neden}", metod, a.Firma, neden);
                throw new LogoYazmaReddi(neden!);
            }
            var (uretimde, lisansNeden) = await _lisans.DenetleAsync(ct);
            if (!uretimde)
            {
                throw new LogoYazmaReddi("Lisans: " + (lisansNeden ?? "Logo aktarımı lisansı yok."));
            }
        }

        using var istek = new HttpRequestMessage(HttpMethod.Post, yol)
        {
            Content = new StringContent(
                prm == null ? "{}" : JsonSerializer.Serialize(prm),
                Encoding.UTF8,
                "application/json"),
        };
        istek.Headers.Add(AnahtarBasligi, a.BridgeApiAnahtari);
        istek.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        HttpResponseMessage yanit;
        try
        {
            yanit = await _http.SendAsync(istek, ct);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new LobjectsHatasi(0, "Bridge yanıt vermedi (zaman aşımı). Yazma işlemiyse Logo'da kontrol etmeden tekrar denemeyin.");
        }
        catch (HttpRequestException ex)
        {
            throw new LobjectsHatasi(0, "Bridge'e ulaşılamadı: " + ex.Message);
        }

        using (yanit)
        {
            var govde = await yanit.Content.ReadAsStringAsync(ct);

            if (yanit.IsSuccessStatusCode)
            {
                try
                {
                    using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(govde) ? "null" : govde);
                    // doc dışarı çıkınca kök klonlanır, belge dağıtılır.
                    return doc.RootElement.Clone();
                }
                catch (JsonException)
                {
                    // Yanlış adres / oturum sayfasına yönlendirme gibi durumlar — -32603 olarak yüzeye çıksın.
                    throw new LobjectsHatasi(LobjectsHatasi.IcHata, "Bridge yanıtı JSON değil (adres yanlış ya da oturum sayfasına yönlendirildi).");
                }
            }

            var (kod, mesaj) = HataEsle(yanit.StatusCode, govde);
            _log.LogWarning("Bridge lobjects {Metod} → HTTP {Durum}: {Mesaj}", metod, (int)yanit.StatusCode, mesaj);
            throw new LobjectsHatasi(kod, mesaj);
        }
    }

    /// <summary>
    /// <c>{adres}/api/agents/{ajanId}/lobjects/{metod-öneksiz}</c> adresi; ajan kimliği URL kaçışlanır.
    /// Adres girilmemişse varsayılan Bridge adresi kullanılır.
    /// </summary>
    public static Uri Yol(LogoBaglantiAyari a, string metod)
    {
        ArgumentNullException.ThrowIfNull(a);

        if (string.IsNullOrWhiteSpace(metod) || !metod.StartsWith(Onek, StringComparison.Ordinal) || metod.Length == Onek.Length)
        {
            throw new LobjectsHatasi(LobjectsHatasi.YontemYok, $"'{metod}' Bridge üzerinden çağrılamaz.");
        }
        if (string.IsNullOrWhiteSpace(a.BridgeAjan))
        {
            throw new LobjectsHatasi(LobjectsHatasi.OturumYok, "Bridge ajan kimliği girilmemiş (Logo bağlantı ayarları → Bridge).");
        }
        if (string.IsNullOrWhiteSpace(a.BridgeApiAnahtari))
        {
            throw new LobjectsHatasi(LobjectsHatasi.OturumYok, "Bridge API anahtarı girilmemiş (Logo bağlantı ayarları → Bridge).");
        }

        var taban = string.IsNullOrWhiteSpace(a.BridgeAdresi) ? "https://bridge.example" : a.BridgeAdresi.Trim();
        taban = taban.TrimEnd('/');

        // Anahtar gönderildiği için düz http yasak (loopback hariç).
        if (!Uri.TryCreate(taban, UriKind.Absolute, out var taban0) ||
            (taban0.Scheme != Uri.UriSchemeHttps && !taban0.IsLoopback))
        {
            throw new LobjectsHatasi(LobjectsHatasi.OturumYok, "Bridge adresi geçersiz (https olmalı).");
        }

        var uyelik = metod[Onek.Length..];
        return new Uri($"{taban}/api/agents/{Uri.EscapeDataString(a.BridgeAjan.Trim())}/lobjects/{uyelik}");
    }

    /// <summary>
    /// Bridge HTTP hata yanıtını JSON-RPC hata koduna ve mesajına çevirir. Gövdedeki
    /// <c>error</c> (yoksa <c>detail</c>) metni ve <c>code</c> sayısı kullanılır.
    /// Gövde boş/JSON değilse durum kodundan üretilen Türkçe metin kullanılır.
    /// </summary>
    public static (int Kod, string Mesaj) HataEsle(HttpStatusCode durum, string? govde)
    {
        string? mesaj = null;
        int? kod = null;

        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(govde) ? "{}" : govde);
            var kok = doc.RootElement;
            if (kok.ValueKind == JsonValueKind.Object)
            {
                if (kok.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                {
                    mesaj = e.GetString();
                }
                else if (kok.TryGetProperty("detail", out var det) && det.ValueKind == JsonValueKind.String)
                {
                    mesaj = det.GetString();
                }
                if (kok.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.Number && c.TryGetInt32(out var k))
                {
                    kod = k;
                }
            }
        }
        catch (JsonException)
        {
            // gövde JSON değil (HTML hata sayfası vs.) — durum kodundan metin kuralım.
        }

        return durum switch
        {
            HttpStatusCode.Unauthorized => (LobjectsHatasi.IslemBasarisiz, "Bridge API anahtarı geçersiz."),
            HttpStatusCode.Forbidden => (LobjectsHatasi.IslemBasarisiz, "Bridge API anahtarı bu ajana yetkili değil."),
            HttpStatusCode.Found => (LobjectsHatasi.IslemBasarisiz, "Bridge API anahtarı gönderilmedi."),
            HttpStatusCode.NotFound => (LobjectsHatasi.YontemYok, mesaj ?? "Bridge bu işlemi desteklemiyor (Bridge 0.9.49+ gerekir)."),
            HttpStatusCode.BadRequest => (LobjectsHatasi.GecersizParametre, mesaj ?? "Geçersiz istek."),
            HttpStatusCode.ServiceUnavailable =>
                (kod ?? LobjectsHatasi.OturumYok, mesaj ?? "Bridge ajanı bağlı değil ya da Logo oturumu hazır değil."),
            HttpStatusCode.GatewayTimeout =>
                (0, (mesaj ?? "Bridge ajanı zamanında yanıt vermedi.") + " Yazma işlemiyse Logo'da kontrol etmeden tekrar denemeyin."),
            HttpStatusCode.UnprocessableEntity => (LobjectsHatasi.IslemBasarisiz, mesaj ?? "Logo işlemi reddetti."),
            HttpStatusCode.Conflict => (LobjectsHatasi.IslemBasarisiz, mesaj ?? "Bridge ajanı yalnız katalog modunda; Logo'ya yazamaz."),
            _ => (kod ?? LobjectsHatasi.IcHata, mesaj ?? $"Bridge hatası (HTTP {(int)durum})."),
        };
    }
}
