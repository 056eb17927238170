/*
 * Client side of the update service: a GET checks whether an update exists and a POST reports an
 * update event. Every request passes through CagirAsync, which adds the API key and the device
 * signature headers and turns transport failures into LicenseUnreachableException.
 * HataysaFirlatAsync then sorts failed status codes into temporary outages and API errors. For a
 * check, the body must be a signed envelope whose signature verifies, whose nonce matches the one
 * sent, and whose license and device match the request. Only then is the verified payload
 * returned, together with the raw body.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Erp.Licensing.Client;
using ObtaZa.Core.Api;
using ObtaZa.Core.Crypto;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Erp.Update.Client;

/// <summary>
/// <c>/api/v1/update</c>′nin <b>müşteri tarafı</b>. İmzalama/doğrulama için lisans istemcisiyle
/// aynı çekirdek kullanılır: aynı <c>Canonical</c>/<c>EnvelopeCrypto</c>, aynı istisna türleri.
/// </summary>
public sealed class GuncellemeIstemcisi : IGuncellemeIstemcisi
{
    /// <summary>DI’da istemciye atanacak isim.</summary>
    public const string HttpClientName = "ErpUpdate";

    private const string ApiKeyHeader = "X-Api-Key";
    private const string Taban = "api/v1";

    /// <summary>Sürüm alanları en çok 50 karakter.</summary>
    private const int SurumEnCok = 50;

    /// <summary>Detay alanı en çok 1000 karakter.</summary>
    private const int DetayEnCok = 1000;

    private readonly HttpClient _http;
    private readonly ErpUpdateOptions _o;
    private readonly ILogger _log;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Options are validated here, so a bad configuration fails when the client is built, not on
    /// its first call. The clock is injectable because it supplies the signature timestamp.
    /// </summary>
    public GuncellemeIstemcisi(HttpClient http, ErpUpdateOptions options,
        ILogger<GuncellemeIstemcisi>? logger = null, TimeProvider? clock = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _o = options ?? throw new ArgumentNullException(nameof(options));
        _o.Dogrula();
        _log = logger ?? NullLogger<GuncellemeIstemcisi>.Instance;
        _clock = clock ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public async Task<UpdatePayload> KontrolEtAsync(DeviceCredentials cred, string? kuruluSurum,
        CancellationToken ct = default)
        => (await KontrolEtHamAsync(cred, kuruluSurum, ct).ConfigureAwait(false)).Kunye;

    /// <inheritdoc />
    public async Task<GuncellemeKontrolSonucu> KontrolEtHamAsync(DeviceCredentials cred,
        string? kuruluSurum, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(cred);

        // This nonce goes in the query string and must come back inside the signed payload. A
        // replayed old response carries a different nonce and fails NonceDenetle. It is separate
        // from the header nonce made in Imzala.
        var nonce = DeviceSecret.NewNonce();
        var q = new List<string>(4)
        {
            "licenseId=" + ErpUpdateOptions.Sayi(cred.LicenseId),
            "deviceId=" + ErpUpdateOptions.Sayi(cred.DeviceId),
        };
        // The version is sent only when it is not blank, and it is trimmed and escaped first; for
        // example " 1.2.0 " becomes "version=1.2.0".
        if (!string.IsNullOrWhiteSpace(kuruluSurum))
            q.Add("version=" + Uri.EscapeDataString(kuruluSurum.Trim()));
        q.Add("nonce=" + Uri.EscapeDataString(nonce));
        var path = Taban + "/update?" + string.Join('&', q);

        // The type argument is given explicitly because a null body leaves nothing to infer it
        // from.
        using var resp = await CagirAsync<object>(HttpMethod.Get, path, null, cred, ct).ConfigureAwait(false);
        await HataysaFirlatAsync(resp, ct).ConfigureAwait(false);

        // The body is kept as text because the caller receives the raw envelope as well as the
        // decoded payload.
        var body = await MetinAsync(resp, ct).ConfigureAwait(false);
        var kunye = ZarfOku<UpdatePayload>(body);

        NonceDenetle(kunye.Nonce, nonce);
        // Even with a valid signature and a matching nonce, a payload issued for another license
        // or device is refused.
        if (kunye.LicenseId != cred.LicenseId || kunye.DeviceId != cred.DeviceId)
            throw new LicenseProtocolException(
                $"Güncelleme yanıtı başka bir cihaza ait (yanıt {kunye.LicenseId}/{kunye.DeviceId}, istek {cred.LicenseId}/{cred.DeviceId}).");

        return new GuncellemeKontrolSonucu(kunye, body);
    }

    /// <inheritdoc />
    public async Task BildirAsync(DeviceCredentials cred, string tur, string? eskiSurum,
        string? yeniSurum, string? detay = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(cred);
        ArgumentException.ThrowIfNullOrWhiteSpace(tur);
        // The event kind is checked against the reportable set before any network call, so an
        // invalid kind never reaches the server.
        if (!UpdateEventKind.BildirilebilirMi(tur))
            throw new ArgumentException(
                $"Bildirilebilir olay türü değil: '{tur}'. Geçerli değerler: {string.Join(", ", UpdateEventKind.Bildirilebilir)}.",
                nameof(tur));

        var path = Taban + "/update/report";
        // Versions are capped at 50 characters and detail at 1000; a 60-character version is sent
        // as its first 50 characters.
        var req = new UpdateReportRequest(cred.LicenseId, cred.DeviceId, tur,
            Kirp(eskiSurum, SurumEnCok), Kirp(yeniSurum, SurumEnCok), Kirp(detay, DetayEnCok));

        using var resp = await CagirAsync(HttpMethod.Post, path, req, cred, ct).ConfigureAwait(false);
        await HataysaFirlatAsync(resp, ct).ConfigureAwait(false);
        _log.LogDebug("Güncelleme olayı bildirildi: {Tur} {Eski} → {Yeni}", tur, eskiSurum, yeniSurum);
    }

    /// <summary>Boş dizgi (ve null) için null; aksi halde kırpılmış, en çok <paramref name="max"/> karakter.</summary>
    internal static string? Kirp(string? s, int max)
    {
        // Blank input becomes null rather than an empty string; for example Kirp("  abcdef ", 3)
        // trims to "abcdef" and returns "abc".
        if (string.IsNullOrWhiteSpace(s)) return null;
        var t = s.Trim();
        return t.Length <= max ? t : t[..max];
    }

    /// <summary>İmzalı+MAC’li istek; taşıma istisnaları lisans tarafının türlerine çevrilir.</summary>
    private async Task<HttpResponseMessage> CagirAsync<TReq>(HttpMethod method, string yol,
        TReq? govde, DeviceCredentials cred, CancellationToken ct)
    {
        // The relative path, query included, is resolved against the configured base address.
        var hedef = new Uri(_o.TabanAdres(), yol);
        using var req = new HttpRequestMessage(method, hedef);
        req.Headers.TryAddWithoutValidation(ApiKeyHeader, _o.ApiKey);

        if (govde is not null)
            req.Content = new StringContent(Canonical.Serialize(govde), Encoding.UTF8, "application/json");

        // MAC, sorgu dizgisi olmadan yalnız mutlak yol üzerinden hesaplanır.
        Imzala(req, method.Method, hedef.AbsolutePath, cred);

        try
        {
            // ResponseContentRead buffers the whole body before returning, so the timeout also
            // covers the download, and later reads come from memory.
            return await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // When the caller's own token was cancelled, the cancellation propagates unchanged.
            throw;
        }
        catch (OperationCanceledException e)
        {
            // Any other cancellation here is taken as the HttpClient timeout and reported as
            // unreachable.
            throw new LicenseUnreachableException($"Lisans sunucusu {_o.TimeoutSec} sn içinde yanıt vermedi.", e);
        }
        catch (Exception e) when (e is HttpRequestException or IOException)
        {
            throw new LicenseUnreachableException("Lisans sunucusuna ulaşılamadı (" + _o.ServerUrl + ").", e);
        }
    }

    /// <summary>
    /// Each request gets a fresh timestamp and nonce. The MAC binds the secret, method, path,
    /// timestamp, nonce, license and device, so the headers must carry exactly the values passed to
    /// Mac.
    /// </summary>
    private void Imzala(HttpRequestMessage req, string method, string path, DeviceCredentials cred)
    {
        var ts = DeviceSecret.Ts(_clock.GetUtcNow());
        var nonce = DeviceSecret.NewNonce();

        req.Headers.TryAddWithoutValidation("X-Device-Id", ErpUpdateOptions.Sayi(cred.DeviceId));
        req.Headers.TryAddWithoutValidation("X-Device-Ts", ts);
        req.Headers.TryAddWithoutValidation("X-Device-Nonce", nonce);
        req.Headers.TryAddWithoutValidation("X-Device-Mac",
            DeviceSecret.Mac(cred.Secret, method, path, ts, nonce, cred.LicenseId, cred.DeviceId));
    }

    /// <summary>
    /// A failure while reading the body counts as unreachable, the same as a failure while sending.
    /// </summary>
    private static async Task<string> MetinAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or IOException)
        {
            throw new LicenseUnreachableException("Lisans sunucusunun yanıtı okunamadı.", e);
        }
    }

    private static async Task HataysaFirlatAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return;

        // For example, 503, 408 or 429 become LicenseUnreachableException carrying the code, while
        // 404 or 401 fall through to LicenseApiException.
        var kod = (int)resp.StatusCode;
        if (kod >= 500 || kod is 408 or 429)
            throw new LicenseUnreachableException(
                $"Lisans sunucusu geçici olarak yanıt veremiyor (HTTP {kod}).", kod);

        // The server's error code and field are taken from a JSON body if one is present, with the
        // field preferred over the scope.
        string? hata = null, alan = null;
        try
        {
            var hataGovdesi = Canonical.Deserialize<ApiHata>(await MetinAsync(resp, ct).ConfigureAwait(false));
            hata = hataGovdesi?.Error;
            alan = hataGovdesi?.Field ?? hataGovdesi?.Scope;
        }
        catch (JsonException) { /* gövde JSON değil — "http_NNN" koduyla devam */ }
        catch (CanonicalJsonException) { }

        // With no usable error body, the code becomes "http_" plus the status; for example
        // "http_404".
        throw new LicenseApiException(kod, hata ?? "http_" + kod, alan);
    }

    private sealed record ApiHata(string? Error, string? Field, string? Scope);

    /// <summary>
    /// The envelope is decoded first and only then verified, so malformed JSON and a bad signature
    /// raise different protocol messages.
    /// </summary>
    private T ZarfOku<T>(string govde) => ZarfDogrula<T>(ZarfCoz(govde));

    private static SignedEnvelope ZarfCoz(string govde)
    {
        try
        {
            // A body that deserializes to null, such as the JSON literal null, is reported as an
            // empty response.
            return Canonical.Deserialize<SignedEnvelope>(govde)
                ?? throw new LicenseProtocolException("Güncelleme sunucusu boş yanıt döndü.");
        }
        catch (Exception e) when (e is JsonException or CanonicalJsonException)
        {
            throw new LicenseProtocolException("Güncelleme yanıtı çözülemedi (imzalı zarf değil).", e);
        }
    }

    /// <summary>Zarfın imzasını doğrular ve içeriğini okur; doğrulanamazsa protokol hatası verir.</summary>
    private T ZarfDogrula<T>(SignedEnvelope zarf)
    {
        try
        {
            // The verifying key is found through the options' key-id lookup using the envelope's
            // kid, and the kid is named in the error.
            return EnvelopeCrypto.VerifyAndRead<T>(zarf, _o.PublicKeyByKid);
        }
        catch (EnvelopeVerificationException e)
        {
            throw new LicenseProtocolException(
                "Güncelleme yanıtının imzası doğrulanamadı (kid=" + zarf.Kid + ").", e);
        }
    }

    private static void NonceDenetle(string gelen, string beklenen)
    {
        // Nonces are compared ordinally, so a difference in case alone is a mismatch.
        if (!string.Equals(gelen, beklenen, StringComparison.Ordinal))
            throw new LicenseProtocolException(
                "Güncelleme yanıtındaki nonce isteğinkiyle eşleşmiyor (kaydedilmiş yanıt tekrarı olabilir).");
    }
}

/// <summary>
/// <c>GET /update</c> sonucu: doğrulanmış künye ve sunucunun döndürdüğü ham imzalı zarf.
/// </summary>
public sealed record GuncellemeKontrolSonucu(UpdatePayload Kunye, string HamZarf);
