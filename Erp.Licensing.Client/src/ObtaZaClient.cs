/*
 * Talks to the license server over HTTP. It enrolls this installation and handles activation,
 * validation, heartbeat, release, consumption, deactivation, offline files and revocation lists.
 * Each public operation builds a request, usually with a fresh nonce, and passes it to CagirAsync.
 * CagirAsync adds the API key header, the canonical JSON body and, when device credentials are
 * given, the device MAC headers. HataysaFirlatAsync turns failed statuses into exceptions. ZarfCoz
 * and ZarfDogrula parse the signed envelope and verify it against the configured keys by kid, and
 * NonceDenetle ties the answer to its request. The installation API key and the last enrollment
 * are shared across calls under _credentialLock, and enrollments run one at a time behind
 * _enrollmentGate.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using ObtaZa.Core.Api;
using ObtaZa.Core.Crypto;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Erp.Licensing.Client;

/// <summary>Lisans sunucusu istemcisi. HttpClient named "ObtaZa"; thread-safe.</summary>
public sealed class ObtaZaClient : IObtaZaClient, IInstallationEnrollmentClient
{
    public const string HttpClientName = "ObtaZa";
    private const string ApiKeyHeader = "X-Api-Key";
    /// <summary>
    /// Relative path prefix, resolved against TabanAdres() in CagirAsync. RevocationsAsync writes
    /// the same prefix literally, so changing it here also needs a change there.
    /// </summary>
    private const string Taban = "api/v1";

    private readonly HttpClient _http;
    private readonly ErpLicensingOptions _o;
    private readonly ILogger _log;
    private readonly TimeProvider _clock;
    private readonly FingerprintInfo _fp;
    private readonly IInstallationIdentityStore _installationStore;
    /// <summary>
    /// Lets only one enrollment run at a time. SemaphoreSlim is not reentrant, so nothing that runs
    /// while it is held may call EnrollAsync again.
    /// </summary>
    private readonly SemaphoreSlim _enrollmentGate = new(1, 1);
    /// <summary>
    /// Guards _installationApiKey and _lastEnrollment. It is only held for single assignments or
    /// reads, never across an await.
    /// </summary>
    private readonly Lock _credentialLock = new();
    /// <summary>
    /// API key received from enrollment or read from the identity store. It is cached here so later
    /// requests skip the store.
    /// </summary>
    private string? _installationApiKey;
    private InstallationEnrollmentPayload? _lastEnrollment;

    /// <summary>
    /// Public entry point that supplies a file-based identity store, then delegates to the internal
    /// constructor.
    /// </summary>
    public ObtaZaClient(HttpClient http, ErpLicensingOptions options,
        ILogger<ObtaZaClient>? logger = null, FingerprintInfo? fingerprint = null,
        TimeProvider? clock = null)
        : this(http, options, new FileInstallationIdentityStore(options, new Cache.MachineSecretProtector(null)),
            logger, fingerprint, clock) { }

    internal ObtaZaClient(HttpClient http, ErpLicensingOptions options,
        IInstallationIdentityStore installationStore, ILogger<ObtaZaClient>? logger = null,
        FingerprintInfo? fingerprint = null, TimeProvider? clock = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _o = options ?? throw new ArgumentNullException(nameof(options));
        _installationStore = installationStore ?? throw new ArgumentNullException(nameof(installationStore));
        // Options are validated right after the null checks, so bad configuration fails at
        // construction rather than on the first request.
        _o.Dogrula();
        _log = logger ?? NullLogger<ObtaZaClient>.Instance;
        _clock = clock ?? TimeProvider.System;
        _fp = fingerprint ?? Fingerprint.Current;
    }

    public FingerprintInfo DeviceFingerprint => _fp;
    /// <summary>
    /// Read under the same lock EnrollAsync uses for writing, so callers see either the previous
    /// payload or the new one.
    /// </summary>
    public InstallationEnrollmentPayload? LastEnrollment
    {
        get { lock (_credentialLock) return _lastEnrollment; }
    }

    public async Task<InstallationEnrollmentPayload> EnrollAsync(CancellationToken ct = default)
    {
        // Checked before taking the gate, so a disabled configuration never waits on other
        // callers.
        if (!_o.AutomaticEnrollment)
            throw new LicenseConfigurationException("Otomatik kurulum kaydı etkin değil.");
        await _enrollmentGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Reuses the stored installation identity or creates one, so repeated enrollments send
            // the same InstallationId and public key.
            var identity = await _installationStore.ReadOrCreateAsync(ct).ConfigureAwait(false);
            var nonce = DeviceSecret.NewNonce();
            // Signature starts as an empty string. The request is signed in that form, and the
            // with-expression then copies it with the signature filled in.
            var request = new InstallationEnrollmentRequest(identity.InstallationId, _o.ProductCode,
                identity.PublicKey, _fp.Value, _o.CihazAdi, _o.UygulamaSurumu,
                DeviceSecret.Ts(_clock.GetUtcNow()), nonce, "", _fp.Parts);
            using var privateKey = ECDsa.Create();
            // The private key is stored as Base64 PKCS#8. A bad Base64 string or a key that fails
            // to import both become InstallationIdentityException.
            try { privateKey.ImportPkcs8PrivateKey(Convert.FromBase64String(identity.PrivateKey), out _); }
            catch (Exception e) when (e is CryptographicException or FormatException)
            { throw new InstallationIdentityException("Korumalı kurulum özel anahtarı açılamadı.", e); }
            var signed = request with { Signature = InstallationProof.Sign(request, privateKey) };
            // Sent without an API key because enrollment is how the key is obtained. Requiring one
            // here would send ApiKeyAsync back into EnrollAsync while the gate is held.
            using var resp = await CagirAsync(HttpMethod.Post, Taban + "/installations/enroll",
                signed, cred: null, ct: ct, apiKeyRequired: false).ConfigureAwait(false);
            await HataysaFirlatAsync(resp, ct).ConfigureAwait(false);
            var payload = ZarfOku<InstallationEnrollmentPayload>(await MetinAsync(resp, ct).ConfigureAwait(false));
            // The reply must echo this request's nonce, installation id and product code.
            // Otherwise a signed reply meant for another request could be accepted.
            NonceDenetle(payload.Nonce, nonce);
            if (payload.InstallationId != identity.InstallationId)
                throw new LicenseProtocolException("Kurulum kayıt yanıtındaki installationId istekle eşleşmiyor.");
            if (!string.Equals(payload.Product, _o.ProductCode, StringComparison.Ordinal))
                throw new LicenseProtocolException("Kurulum kayıt yanıtındaki ürün istekle eşleşmiyor.");
            // A blank ApiKey means the server has not issued a key yet. The payload is still
            // recorded and returned, and ApiKeyAsync turns that case into
            // InstallationPendingException.
            if (!string.IsNullOrWhiteSpace(payload.ApiKey))
            {
                // The key is saved to the store before it is cached in memory. If saving throws,
                // the in-memory key stays unset.
                await _installationStore.SaveApiKeyAsync(payload.ApiKey, ct).ConfigureAwait(false);
                lock (_credentialLock) _installationApiKey = payload.ApiKey;
            }
            lock (_credentialLock) _lastEnrollment = payload;
            return payload;
        }
        finally { _enrollmentGate.Release(); }
    }

    // ---- IObtaZaClient ----
    public async Task<ActivationResult> ActivateAsync(CancellationToken ct = default)
    {
        var nonce = DeviceSecret.NewNonce();
        var req = new ActivateRequest(_o.LicenseKey, _fp.Value, _o.CihazAdi, _o.UygulamaSurumu, nonce,
            _fp.Parts);
        // No credentials are passed, so activation carries no device MAC headers; only the API key
        // authenticates it.
        var signed = await GrantIsteAsync(Taban + "/activate", req, cred: null, beklenenNonce: nonce, ct)
            .ConfigureAwait(false);
        var creds = DeviceCredentials.FromGrant(signed.Grant);
        // Missing credentials are only logged. The caller still gets the signed grant and must
        // handle a null creds value.
        if (creds is null)
            _log.LogWarning("Aktivasyon cihaz gizlisi döndürmedi (durum {Durum}).", signed.Grant.State);
        return new ActivationResult(signed, creds);
    }

    public Task<SignedGrant> ValidateAsync(DeviceCredentials cred, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(cred);
        var nonce = DeviceSecret.NewNonce();
        // Moduller() returns null rather than an empty array when no modules are configured.
        var req = new ValidateRequest(cred.LicenseId, cred.DeviceId, _fp.Value, Moduller(), nonce,
            _fp.Parts, _o.UygulamaSurumu);
        return GrantIsteAsync(Taban + "/validate", req, cred, nonce, ct);
    }

    public Task<SignedGrant> HeartbeatAsync(DeviceCredentials cred, Guid sessionId, string? userName = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(cred);
        // An empty session id is rejected before any network call.
        if (sessionId == Guid.Empty) throw new ArgumentException("sessionId boş olamaz.", nameof(sessionId));
        var nonce = DeviceSecret.NewNonce();
        var req = new HeartbeatRequest(cred.LicenseId, cred.DeviceId, sessionId, userName, nonce, _o.UygulamaSurumu);
        return GrantIsteAsync(Taban + "/heartbeat", req, cred, nonce, ct);
    }

    public async Task ReleaseAsync(DeviceCredentials cred, Guid sessionId, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(cred);
        if (sessionId == Guid.Empty) throw new ArgumentException("sessionId boş olamaz.", nameof(sessionId));
        using var resp = await CagirAsync(HttpMethod.Post, Taban + "/release",
            new ReleaseRequest(sessionId), cred, ct).ConfigureAwait(false);
        await HataysaFirlatAsync(resp, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Generates a new operation id on each call, so retries through this overload count as
    /// separate operations.
    /// </summary>
    public Task<SignedGrant> ConsumeAsync(DeviceCredentials cred, string counter, long units,
        CancellationToken ct = default) => ConsumeAsync(cred, counter, units, Guid.NewGuid(), ct);

    public Task<SignedGrant> ConsumeAsync(DeviceCredentials cred, string counter, long units,
        Guid operationId, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(cred); ArgumentException.ThrowIfNullOrWhiteSpace(counter);
        if (units <= 0) throw new ArgumentOutOfRangeException(nameof(units), "units pozitif olmalı.");
        if (operationId == Guid.Empty) throw new ArgumentException("operationId boş olamaz.", nameof(operationId));
        // The nonce is the operation id in "N" format, 32 hex digits with no hyphens. A retry with
        // the same operationId therefore expects the same nonce back.
        var nonce = operationId.ToString("N");
        return GrantIsteAsync(Taban + "/consume",
            new ConsumeRequest(cred.LicenseId, counter, units, operationId), cred, nonce, ct);
    }

    public async Task DeactivateAsync(DeviceCredentials cred, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(cred);
        using var resp = await CagirAsync(HttpMethod.Post, Taban + "/deactivate",
            new DeactivateRequest(cred.LicenseId, cred.DeviceId, _fp.Value, _fp.Parts), cred, ct).ConfigureAwait(false);
        await HataysaFirlatAsync(resp, ct).ConfigureAwait(false);
    }

    public async Task<OfflineFile> OfflineAsync(DeviceCredentials cred, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(cred);
        var nonce = DeviceSecret.NewNonce();
        // Ids are formatted with ErpLicensingOptions.Sayi and the nonce is escaped into the query.
        // The MAC covers only uri.AbsolutePath, so the query is not part of it.
        var yol = $"{Taban}/offline/{ErpLicensingOptions.Sayi(cred.LicenseId)}/{ErpLicensingOptions.Sayi(cred.DeviceId)}?nonce={Uri.EscapeDataString(nonce)}";
        using var resp = await CagirAsync<object?>(HttpMethod.Get, yol, null, cred, ct).ConfigureAwait(false);
        await HataysaFirlatAsync(resp, ct).ConfigureAwait(false);
        byte[] bytes;
        // The raw bytes are kept so OfflineFile holds exactly what the server sent. They are
        // decoded as UTF-8 only to verify the envelope and check the nonce.
        try { bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is HttpRequestException or IOException)
        { throw new LicenseUnreachableException("Çevrimdışı lisans dosyası indirilemedi.", e); }
        var payload = ZarfOku<OfflinePayload>(System.Text.Encoding.UTF8.GetString(bytes));
        NonceDenetle(payload.Nonce, nonce);
        return new OfflineFile(bytes, payload);
    }

    public async Task<RevocationList> RevocationsAsync(DateTimeOffset? since = null, long sinceId = 0,
        CancellationToken ct = default)
    {
        var sorgu = new List<string>(2);
        // Example: since null and sinceId 42 gives "api/v1/revocations?sinceId=42". A sinceId of
        // zero or less adds no parameter.
        if (since is { } ss) sorgu.Add("since=" + Uri.EscapeDataString(DeviceSecret.Ts(ss)));
        if (sinceId > 0) sorgu.Add("sinceId=" + sinceId.ToString(CultureInfo.InvariantCulture));
        var yol = "api/v1/revocations" + (sorgu.Count > 0 ? "?" + string.Join('&', sorgu) : "");
        // No device credentials are sent, but the API key is still required by default.
        using var resp = await CagirAsync<object?>(HttpMethod.Get, yol, null, null, ct).ConfigureAwait(false);
        await HataysaFirlatAsync(resp, ct).ConfigureAwait(false);
        return ZarfOku<RevocationList>(await MetinAsync(resp, ct).ConfigureAwait(false));
    }

    // ---- İç yardımcılar ----
    private string[]? Moduller() =>
        _o.RequiredModules.Count == 0 ? null : _o.RequiredModules.ToArray();

    /// <summary>Grant döndüren operasyonların ortak boru hattı: HTTP → zarf → imza → nonce.</summary>
    private async Task<SignedGrant> GrantIsteAsync<TReq>(string yol, TReq? govde, DeviceCredentials? cred,
        string? beklenenNonce, CancellationToken ct)
    {
        // Shared path for grant-returning calls: send, map errors, parse, verify the signature,
        // then bind the nonce.
        using var resp = await CagirAsync(HttpMethod.Post, yol, govde, cred, ct).ConfigureAwait(false);
        await HataysaFirlatAsync(resp, ct).ConfigureAwait(false);
        var zarf = ZarfCoz(await MetinAsync(resp, ct).ConfigureAwait(false));
        var grant = ZarfDogrula<GrantPayload>(zarf);
        // A null beklenenNonce skips the binding check.
        if (beklenenNonce is not null) NonceDenetle(grant.Nonce, beklenenNonce);
        return new SignedGrant(grant, zarf);
    }

    private async Task<HttpResponseMessage> CagirAsync<TReq>(HttpMethod method, string yol, TReq? govde,
        DeviceCredentials? cred, CancellationToken ct, bool apiKeyRequired = true)
    {
        // Standard Uri resolution replaces the last segment of a base address that has no trailing
        // slash, so TabanAdres() determines where "api/v1" lands.
        var uri = new Uri(_o.TabanAdres(), yol);
        // Only the request message is disposed here. The returned response belongs to the caller,
        // which disposes it with using.
        using var req = new HttpRequestMessage(method, uri);
        if (apiKeyRequired)
            req.Headers.TryAddWithoutValidation(ApiKeyHeader, await ApiKeyAsync(ct).ConfigureAwait(false));
        if (govde is not null)
            req.Content = new StringContent(Canonical.Serialize(govde), System.Text.Encoding.UTF8, "application/json");
        // The MAC is computed over the method and the path without the query, so headers are added
        // after the URI is final.
        if (cred is not null) Imzala(req, method.Method, uri.AbsolutePath, cred);
        // ResponseContentRead buffers the whole body, so a timeout also covers reading it.
        try { return await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false); }
        // Dışarıdan iptal (uygulama çıkışı vb.) sessiz yutulmaz — çağıran ayırt edebilmeli.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException oce)
        { throw new LicenseUnreachableException($"Lisans sunucusu {_o.TimeoutSec} sn içinde yanıt vermedi.", oce); }
        catch (Exception e) when (e is HttpRequestException or IOException)
        { throw new LicenseUnreachableException($"Lisans sunucusuna ulaşılamadı ({_o.ServerUrl}).", e); }
    }

    /// <summary>
    /// Key lookup order: configured ApiKey, then the in-memory cache, then the identity store, then
    /// a new enrollment.
    /// </summary>
    private async Task<string> ApiKeyAsync(CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(_o.ApiKey)) return _o.ApiKey;
        if (!_o.AutomaticEnrollment)
            throw new LicenseConfigurationException("ErpLicensing:ApiKey boş.");
        // The lock is released before the await below, because a Lock cannot be held across await.
        lock (_credentialLock) if (!string.IsNullOrWhiteSpace(_installationApiKey)) return _installationApiKey;
        var identity = await _installationStore.ReadOrCreateAsync(ct).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(identity.ApiKey))
        {
            lock (_credentialLock) _installationApiKey = identity.ApiKey;
            return identity.ApiKey;
        }
        // Kayıt; pending'i bir lisans sonucu olarak üretmez.
        var payload = await EnrollAsync(ct).ConfigureAwait(false);
        // A pending enrollment returns no key. The caller gets the payload inside
        // InstallationPendingException rather than a license result.
        if (string.IsNullOrWhiteSpace(payload.ApiKey))
            throw new InstallationPendingException(payload);
        return payload.ApiKey;
    }

    private void Imzala(HttpRequestMessage req, string method, string path, DeviceCredentials cred)
    {
        // The timestamp and nonce here belong only to the MAC headers. They are separate from any
        // nonce in the request body.
        var ts = DeviceSecret.Ts(_clock.GetUtcNow());
        var nonce = DeviceSecret.NewNonce();
        req.Headers.TryAddWithoutValidation("X-Device-Id", ErpLicensingOptions.Sayi(cred.DeviceId));
        req.Headers.TryAddWithoutValidation("X-Device-Ts", ts);
        req.Headers.TryAddWithoutValidation("X-Device-Nonce", nonce);
        // The MAC covers the secret, method, path, timestamp, nonce, license id and device id.
        req.Headers.TryAddWithoutValidation("X-Device-Mac",
            DeviceSecret.Mac(cred.Secret, method, path, ts, nonce, cred.LicenseId, cred.DeviceId));
    }

    private static async Task<string> MetinAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // Read failures become LicenseUnreachableException, the same exception type as connection
        // failures.
        try { return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is HttpRequestException or IOException)
        { throw new LicenseUnreachableException("Lisans sunucusunun yanıtı okunamadı.", e); }
    }

    /// <summary>
    /// Example: 503, 408 or 429 throw LicenseUnreachableException. A 404 whose body parses as an
    /// error object throws LicenseApiException with that object's Error; otherwise the code is
    /// "http_404".
    /// </summary>
    private async Task HataysaFirlatAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return;
        var kod = (int)resp.StatusCode;
        // 408/429/5xx = geçici, "erişilemiyor". Geri kalanlar (401/403/400/404)
        // gerçek protokol sonucu
        if (kod is >= 500 || kod is 408 or 429)
        {
            throw new LicenseUnreachableException(
                $"Lisans sunucusu geçici olarak yanıt veremiyor (HTTP {kod}).", kod);
        }
        string? hataKodu = null, alan = null;
        try
        {
            // The error body is parsed on a best-effort basis. JSON failures are swallowed so the
            // status code still reaches the caller.
            var not = Canonical.Deserialize<ApiHata>(await MetinAsync(resp, ct).ConfigureAwait(false));
            hataKodu = not?.Error;
            // Field takes precedence, and Scope is used only when Field is null.
            alan = not?.Field ?? not?.Scope;
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or CanonicalJsonException) { }
        throw new LicenseApiException(kod, hataKodu ?? $"http_{kod}", alan);
    }

    /// <summary>
    /// Error body shape used only by HataysaFirlatAsync. All three properties may come back null.
    /// </summary>
    private sealed record ApiHata(string Error, string Field, string Scope);

    /// <summary>Zarfı çözer + imzasını doğrular.</summary>
    private T ZarfOku<T>(string govde) => ZarfDogrula<T>(ZarfCoz(govde));

    private static SignedEnvelope ZarfCoz(string govde)
    {
        SignedEnvelope? zarf;
        try { zarf = Canonical.Deserialize<SignedEnvelope>(govde); }
        catch (Exception e) when (e is System.Text.Json.JsonException or CanonicalJsonException)
        { throw new LicenseProtocolException("Lisans sunucusunun yanıtı çözülemedi (imzalı zarf değil).", e); }
        // A body that deserializes to null is reported as an empty reply rather than a parse
        // error.
        return zarf ?? throw new LicenseProtocolException("Lisans sunucusu boş yanıt döndü.");
    }

    private T ZarfDogrula<T>(SignedEnvelope zarf)
    {
        // The envelope is checked against keys looked up by kid. A verification failure is
        // rethrown with the kid, so a missing or rotated key is visible in the message.
        try { return EnvelopeCrypto.VerifyAndRead<T>(zarf, _o.PublicKeyByKid); }
        catch (EnvelopeVerificationException e)
        { throw new LicenseProtocolException($"Lisans yanıtının imzası doğrulanamadı (kid={zarf.Kid}).", e); }
    }

    /// <summary>Nonce bağlama: istekteki nonce yanıtta yoksa/yanlışsa —
    /// kaydedilmiş imzalı bir yanıtın tekrar-oynatılması ihtimali.</summary>
    private static void NonceDenetle(string gelen, string beklenen)
    {
        // Ordinal comparison, so case or culture differences count as a mismatch.
        if (!string.Equals(gelen, beklenen, StringComparison.Ordinal))
            throw new LicenseProtocolException(
                "Lisans yanıtındaki nonce isteğinkiyle eşleşmiyor (kaydedilmiş yanıt tekrarı olabilir).");
    }
}
