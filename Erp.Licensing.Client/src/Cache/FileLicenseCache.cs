/*
 * Keeps the last signed license grant and this installation's device credentials in one file,
 * passed through an ISecretProtector before it touches disk. Write serializes a cache document
 * canonically, protects it, writes a temporary file and moves it over the target. Read reverses
 * those steps and checks the envelope signature again against the configured public keys. Any
 * read, decode, missing-field or signature failure logs a warning and returns null. Read, Write
 * and Clear share one lock, and the I/O and crypto failures they catch are logged instead of
 * thrown.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ObtaZa.Core.Api;
using ObtaZa.Core.Crypto;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Erp.Licensing.Client.Cache;

/// <summary>Lisans önbelleğinin dosya backend'i. Dosyanın tamamı okunup yazılır. Yazma: bir geçici dosyaya yaz → aynı dizinde yeniden adlandır (`File.Move(overwrite:true)`); veri <see cref="ISecretProtector"/> ile korunur. Okuma imzalı zarfı <b>yeniden</b> doğrular; geçersiz dosya “yok” sayılır, hiçbir zaman sahte izin üretmez.</summary>
public sealed class FileLicenseCache : ILicenseCache
{
    private readonly ErpLicensingOptions _o;
    private readonly ISecretProtector _koruma;
    private readonly ILogger _log;
    /// <summary>
    /// The lock belongs to this instance, so it only serializes calls made through the same
    /// FileLicenseCache object.
    /// </summary>
    private readonly Lock _kilit = new();   // aynı anda yalnız bir okuma/yazma

    public FileLicenseCache(ErpLicensingOptions options, ISecretProtector? protector = null, ILogger<FileLicenseCache>? logger = null)
    {
        _o = options ?? throw new ArgumentNullException(nameof(options));
        // Without an injected protector, a MachineSecretProtector is used for both Protect and
        // Unprotect.
        _koruma = protector ?? new MachineSecretProtector();
        _log = logger ?? NullLogger<FileLicenseCache>.Instance;
    }

    /// <summary>Önbellek dosyasının yolu.</summary>
    public string Path => _o.CacheYolu();

    /// <inheritdoc/>
    public CachedLicense? Read()
    {
        using var _ = _kilit.EnterScope();
        var yol = Path;
        byte[] ham;
        try
        {
            if (!File.Exists(yol))
                return null;
            ham = File.ReadAllBytes(yol);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(ex, "Lisans önbelleği okunamadı ({Yol}); önbelleksiz devam ediliyor.", yol);
            return null;
        }
        LicenseCacheDocument? belge;
        try
        {
            var json = Encoding.UTF8.GetString(_koruma.Unprotect(ham));
            belge = Canonical.Deserialize<LicenseCacheDocument>(json);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or CanonicalJsonException or DecoderFallbackException)
        {
            _log.LogWarning(ex, "Lisans önbelleği çözülemedi ({Yol}); önbelleksiz devam ediliyor.", yol);
            return null;
        }
        // A document with no envelope or an empty device secret cannot rebuild DeviceCredentials,
        // so it is treated like a missing file.
        if (belge is null || belge.Envelope is null || string.IsNullOrEmpty(belge.DeviceSecret))
        {
            _log.LogWarning("Lisans önbelleği eksik alan içeriyor ({Yol}); yok sayıldı.", yol);
            return null;
        }
        // Dosya kurcalanmış olabilir — her okumada imzayı yeniden doğrula.
        GrantPayload izin;
        try
        {
            // The envelope's kid selects the key from PublicKeyByKid, and a failed check discards
            // the whole cache.
            izin = EnvelopeCrypto.VerifyAndRead<GrantPayload>(belge.Envelope, _o.PublicKeyByKid);
        }
        catch (EnvelopeVerificationException ex)
        {
            _log.LogWarning(ex, "Lisans önbelleğinin imzası doğrulanamadı (kid={Kid}); yok sayıldı.", belge.Envelope.Kid);
            return null;
        }
        // The later of the two times wins: a stored 10:00 against a grant time of 09:00 yields
        // 10:00, so the time never moves backwards.
        var enGec = belge.LastServerTime > izin.ServerTime ? belge.LastServerTime : izin.ServerTime;
        var cihaz = new DeviceCredentials(LicenseId: belge.LicenseId, DeviceId: belge.DeviceId, Secret: belge.DeviceSecret);
        return new CachedLicense(izin, belge.Envelope, cihaz, enGec, belge.SavedAt);
    }

    /// <inheritdoc/>
    public void Write(SignedGrant signed, DeviceCredentials device, DateTimeOffset lastServerTime)
    {
        ArgumentNullException.ThrowIfNull(signed);
        ArgumentNullException.ThrowIfNull(device);
        // The same maximum is taken before saving, so the stored LastServerTime is never earlier
        // than the grant's own ServerTime.
        var enGec = lastServerTime > signed.Grant.ServerTime ? lastServerTime : signed.Grant.ServerTime;
        var belge = new LicenseCacheDocument(
            Envelope: signed.Envelope,
            LicenseId: device.LicenseId,
            DeviceId: device.DeviceId,
            DeviceSecret: device.Secret,
            LastServerTime: enGec,
            SavedAt: DateTimeOffset.UtcNow);
        // The document is built before the lock is taken, so only the file work is serialized.
        using var _ = _kilit.EnterScope();
        var yol = Path;
        try
        {
            var dizin = System.IO.Path.GetDirectoryName(yol);
            if (!string.IsNullOrEmpty(dizin))
                Directory.CreateDirectory(dizin);
            var bayt = _koruma.Protect(Canonical.Bytes(Canonical.Serialize(belge)));
            // Writing beside the target and then moving keeps the previous file intact until the
            // new bytes are fully written.
            var gecici = yol + ".tmp";
            File.WriteAllBytes(gecici, bayt);
            File.Move(gecici, yol, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // Errors are only logged, so the caller gets no signal, and a later Read sees the old
            // file or none.
            _log.LogWarning(ex, "Lisans önbelleği yazılamadı ({Yol}).", yol);
        }
    }

    /// <inheritdoc/>
    public void Clear()
    {
        using var _ = _kilit.EnterScope();
        var yol = Path;
        try
        {
            // Clearing when no file exists does nothing and logs nothing.
            if (File.Exists(yol))
                File.Delete(yol);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(ex, "Lisans önbelleği silinemedi ({Yol}).", yol);
        }
    }
}
