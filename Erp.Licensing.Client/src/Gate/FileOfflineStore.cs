/*
 * Stores the signed offline licence file at the path taken from the options. Read and IceAktar
 * both decode the bytes with Coz, which verifies the envelope signature using keys looked up by
 * kid and rejects revoked file nonces. Eslesir then compares the payload's fingerprint with this
 * machine. Import also refuses other devices and expired payloads before writing, while Write
 * stores the given bytes without checks. File access shares one lock, and writes go through a
 * temporary file that is moved over the target.
 */
using System.Text;
using System.Text.Json;
using ObtaZa.Core.Api;
using ObtaZa.Core.Crypto;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Erp.Licensing.Client.Gate;

/// <summary>Depodaki çevrimdışı lisans: imzası doğrulanmış yük ve bu makineye ait olup olmadığı.</summary>
public sealed record OfflineLicense(OfflinePayload Payload, bool FingerprintMatches, byte[] Bytes);

/// <summary>
/// Çevrimdışı lisans dosyasının dosya deposu (<see cref="ErpLicensingOptions.CevrimdisiYolu"/>).
/// Dosya, imzalı zarf olarak olduğu gibi saklanır; her okumada imza ve iptal yeniden denetlenir.
/// </summary>
public sealed class FileOfflineStore : IOfflineStore
{
    private readonly ErpLicensingOptions _o;
    private readonly ILogger _log;
    private readonly FingerprintInfo? _parmakIzi;
    private readonly TimeProvider _saat;
    private readonly Lock _kilit = new();

    public FileOfflineStore(ErpLicensingOptions options, ILogger<FileOfflineStore>? logger = null,
        FingerprintInfo? fingerprint = null, TimeProvider? clock = null)
    {
        _o = options ?? throw new ArgumentNullException(nameof(options));
        _log = logger ?? NullLogger<FileOfflineStore>.Instance;
        _parmakIzi = fingerprint;
        _saat = clock ?? TimeProvider.System;
    }

    /// <summary>Dosyanın yolu.</summary>
    public string Path => _o.CevrimdisiYolu();

    /// <summary>
    /// An injected fingerprint takes precedence; otherwise the process-wide computed one is used.
    /// </summary>
    private FingerprintInfo ParmakIzi => _parmakIzi ?? Fingerprint.Current;

    public OfflineLicense? Read()
    {
        byte[] bayt;
        // Only the file access is locked; decoding and verification run outside it.
        lock (_kilit)
        {
            if (!File.Exists(Path)) return null;
            try { bayt = File.ReadAllBytes(Path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _log.LogWarning(e, "Çevrimdışı lisans okunamadı ({Yol}).", Path);
                return null;
            }
        }
        var (yuk, hata) = Coz(bayt);
        if (yuk is null)
        {
            _log.LogWarning("Çevrimdışı lisans dosyası kullanılamaz ({Yol}): {Hata}.", Path, hata);
            return null;
        }
        // A licence for another device is still returned, with FingerprintMatches set to false,
        // and expiry is not checked here.
        return new OfflineLicense(yuk, Eslesir(yuk), bayt);
    }

    public void Write(OfflineFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // A failed write is logged in Yaz and then raised here as an IOException.
        if (!Yaz(file.Bytes))
            throw new IOException("Çevrimdışı lisans dosyası yazılamadı: " + Path);
    }

    public CevrimdisiIceAktarma IceAktar(byte[] baytlar)
    {
        var (yuk, hata) = Coz(baytlar);
        if (yuk is null) return hata;
        if (!Eslesir(yuk)) return CevrimdisiIceAktarma.BaskaCihaz;
        var simdi = _saat.GetUtcNow();
        // The payload is rejected once the current time passes ExpiresAt, or passes EndsAt when
        // that is set.
        if (simdi > yuk.ExpiresAt || yuk.EndsAt is { } bitis && simdi > bitis) return CevrimdisiIceAktarma.SuresiGecmis;
        return Yaz(baytlar) ? CevrimdisiIceAktarma.Tamam : CevrimdisiIceAktarma.Yazilamadi;
    }

    /// <summary>Zarfı çözer, imzayı (iptalli kid dahil) ve dosya iptalini denetler.</summary>
    private (OfflinePayload? Yuk, CevrimdisiIceAktarma Hata) Coz(byte[]? baytlar)
    {
        // Null or empty input is reported as Bozuk without attempting to parse it.
        if (baytlar is null || baytlar.Length == 0) return (null, CevrimdisiIceAktarma.Bozuk);
        try
        {
            var zarf = Canonical.Deserialize<SignedEnvelope>(Encoding.UTF8.GetString(baytlar));
            if (zarf is null) return (null, CevrimdisiIceAktarma.Bozuk);
            // The kid lookup returns no key for revoked or unknown kids.
            var yuk = EnvelopeCrypto.VerifyAndRead<OfflinePayload>(zarf, _o.PublicKeyByKid);
            // Dosya anahtarı, sunucunun her dosyaya verdiği imzalı nonce'tur.
            return _o.DosyaIptalliMi(yuk.Nonce) ? (null, CevrimdisiIceAktarma.IptalEdilmis) : (yuk, CevrimdisiIceAktarma.Tamam);
        }
        catch (Exception e) when (e is JsonException or CanonicalJsonException or EnvelopeVerificationException or DecoderFallbackException)
        {
            // Only these exception types map to Bozuk; any other exception propagates to the
            // caller.
            return (null, CevrimdisiIceAktarma.Bozuk);
        }
    }

    private bool Eslesir(OfflinePayload yuk) =>
        FingerprintMatch.IsSameDevice(yuk.Fingerprint, yuk.FpParts, ParmakIzi.Value, ParmakIzi.Parts);

    private bool Yaz(byte[] bayt)
    {
        lock (_kilit)
        {
            try
            {
                var dizin = System.IO.Path.GetDirectoryName(Path);
                if (!string.IsNullOrEmpty(dizin)) Directory.CreateDirectory(dizin);
                // The bytes go first to a temporary file beside the target, then a move replaces
                // the old file.
                var gecici = Path + ".tmp";
                File.WriteAllBytes(gecici, bayt);
                File.Move(gecici, Path, overwrite: true);
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _log.LogWarning(e, "Çevrimdışı lisans yazılamadı ({Yol}).", Path);
                return false;
            }
        }
    }
}
