/*
 * Keeps one installation identity on disk: a random Guid, a P-256 key pair exported as base64 SPKI
 * and PKCS#8, and an API key that is added later. ReadOrCreateAsync returns the stored identity,
 * or generates one and writes it if no file exists. SaveApiKeyAsync needs an existing file and
 * rewrites it with the key set. Both methods hold the same one-permit semaphore, so their
 * read-then-write steps do not interleave within one store instance. Writes pass through
 * ISecretProtector and a temp file. Reads reverse that, and any read, decrypt or parse failure
 * becomes InstallationIdentityException instead of producing a new identity.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Erp.Licensing.Client.Cache;
using ObtaZa.Core.Crypto;

namespace Erp.Licensing.Client;

/// <summary>Kurulumun kalıcı kimliği: kimlik numarası, P-256 anahtar çifti ve (alındıysa) API anahtarı.</summary>
/// <param name="InstallationId">Kurulum kimliği.</param>
/// <param name="PublicKey">Açık anahtar (SPKI DER, base64).</param>
/// <param name="PrivateKey">Özel anahtar (PKCS#8 DER, base64); dosyada makine koruyucusuyla saklanır.</param>
/// <param name="ApiKey">Kayıtla alınan API anahtarı; henüz yoksa <see langword="null"/>.</param>
public sealed record InstallationIdentity(Guid InstallationId, string PublicKey, string PrivateKey, string? ApiKey = null);

/// <summary>
/// Kurulum kimliğinin dosya deposu: kimlik ilk okumada üretilir, <see cref="ISecretProtector"/> ile
/// korunarak <see cref="ErpLicensingOptions.KimlikYolu"/> dosyasına yazılır.
/// </summary>
internal sealed class FileInstallationIdentityStore : IInstallationIdentityStore
{
    private readonly ErpLicensingOptions _o;
    private readonly ISecretProtector _koruma;
    /// <summary>
    /// Only one permit exists, and it covers both public methods. Store instances pointing at the
    /// same path do not share it.
    /// </summary>
    private readonly SemaphoreSlim _kilit = new(1, 1);

    public FileInstallationIdentityStore(ErpLicensingOptions options, ISecretProtector protector)
    {
        _o = options ?? throw new ArgumentNullException(nameof(options));
        _koruma = protector ?? throw new ArgumentNullException(nameof(protector));
    }

    public async Task<InstallationIdentity> ReadOrCreateAsync(CancellationToken ct = default)
    {
        // If the wait is cancelled, it throws before the try block, so Release is never called
        // without a matching successful wait.
        await _kilit.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Oku returns null only when the file is absent, and an unreadable file throws, so a
            // key pair is generated only for a truly missing file.
            if (Oku() is { } mevcut) return mevcut;
            // The ECDsa object is disposed after export, and only the two base64 strings outlive
            // it.
            using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var yeni = new InstallationIdentity(Guid.NewGuid(),
                Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo()),
                Convert.ToBase64String(ec.ExportPkcs8PrivateKey()));
            // If the write throws, the new identity is discarded, and the next call generates a
            // different one.
            Yaz(yeni);
            return yeni;
        }
        finally { _kilit.Release(); }
    }

    public async Task<InstallationIdentity> SaveApiKeyAsync(string apiKey, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        await _kilit.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A missing file is an error here, not a reason to create an identity. The with
            // expression copies the record with only ApiKey replaced.
            var kimlik = (Oku() ?? throw new InstallationIdentityException("Kurulum kimliği bulunamadı; API anahtarı kaydedilemedi."))
                with { ApiKey = apiKey };
            Yaz(kimlik);
            return kimlik;
        }
        finally { _kilit.Release(); }
    }

    private InstallationIdentity? Oku()
    {
        var yol = _o.KimlikYolu();
        // A missing file is the only case that returns null.
        if (!File.Exists(yol)) return null;
        try
        {
            // Raw bytes are unprotected, decoded as UTF-8 and then deserialized. A null result is
            // also turned into an exception.
            return Canonical.Deserialize<InstallationIdentity>(Encoding.UTF8.GetString(_koruma.Unprotect(File.ReadAllBytes(yol))))
                ?? throw new InstallationIdentityException("Kurulum kimliği dosyası boş: " + yol);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException
            or JsonException or CanonicalJsonException or DecoderFallbackException)
        {
            // Kimlik sessizce yenilenmez: sunucudaki kayıt bu kimliğe bağlıdır.
            throw new InstallationIdentityException("Kurulum kimliği okunamadı: " + yol, e);
        }
    }

    private void Yaz(InstallationIdentity kimlik)
    {
        var yol = _o.KimlikYolu();
        try
        {
            var dizin = Path.GetDirectoryName(yol);
            // For a bare file name GetDirectoryName gives an empty value, so no directory is
            // created and the relative path is used as is.
            if (!string.IsNullOrEmpty(dizin)) Directory.CreateDirectory(dizin);
            var gecici = yol + ".tmp";
            // The content is written to a sibling .tmp file and then moved over the target. A
            // failure while writing therefore leaves the previous identity file untouched.
            File.WriteAllBytes(gecici, _koruma.Protect(Canonical.Bytes(Canonical.Serialize(kimlik))));
            File.Move(gecici, yol, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // The original exception is kept as the inner exception.
            throw new InstallationIdentityException("Kurulum kimliği yazılamadı: " + yol, e);
        }
    }
}
