/*
 * Persists the revoked key-id list in one file at the path given by the options, encrypted through
 * an ISecretProtector (MachineSecretProtector by default). Write serializes a RevokedKidDocument
 * canonically, protects it, and swaps it in through a temporary file. Read reverses those steps.
 * Read returns null when the file is missing, unreadable, undecryptable or has no Kids, so the
 * caller rebuilds the list from the server. A per-instance lock keeps Read and Write from
 * overlapping.
 */
using System.Security.Cryptography;
using System.Text;
using ObtaZa.Core.Crypto;
using Erp.Licensing.Client.Cache;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Erp.Licensing.Client.Gate;

/// <summary>
/// SavedAt is stamped only by Write, and Read does not copy it into RevokedKidState.
/// </summary>
internal sealed record RevokedKidDocument(
    IReadOnlyList<string> Kids,
    DateTimeOffset? Since,
    long SinceId,
    DateTimeOffset SavedAt,
    IReadOnlyList<string>? Files = null);

public sealed class FileRevokedKidStore : IRevokedKidStore
{
    private readonly ErpLicensingOptions _o;
    private readonly ISecretProtector _koruma;
    private readonly ILogger _log;
    /// <summary>
    /// This lock coordinates callers of one instance only. Other instances or processes using the
    /// same path are not covered by it.
    /// </summary>
    private readonly Lock _kilit = new();

    public FileRevokedKidStore(
        ErpLicensingOptions options,
        ISecretProtector? protector = null,
        ILogger<FileRevokedKidStore>? logger = null)
    {
        _o = options ?? throw new ArgumentNullException(nameof(options));
        _koruma = protector ?? new MachineSecretProtector();
        _log = logger ?? NullLogger<FileRevokedKidStore>.Instance;
    }

    /// <summary>
    /// The path is recomputed on each access, so each operation reads it once into yol and uses
    /// that value throughout.
    /// </summary>
    public string Path => _o.IptalYolu();

    public RevokedKidState? Read()
    {
        lock (_kilit)
        {
            var yol = Path;
            if (!File.Exists(yol))
            {
                return null;
            }

            byte[] korunmus;
            try
            {
                korunmus = File.ReadAllBytes(yol);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _log.LogWarning(e, "İptal listesi okunamadı ({Yol}); liste sunucudan baştan indirilecek.", yol);
                return null;
            }

            RevokedKidDocument? belge;
            try
            {
                var duz = _koruma.Unprotect(korunmus);
                belge = Canonical.Deserialize<RevokedKidDocument>(Encoding.UTF8.GetString(duz));
            }
            catch (Exception e) when (e is CryptographicException or System.Text.Json.JsonException
                or CanonicalJsonException or DecoderFallbackException)
            {
                // Bozuk dosya loglanır ve liste baştan kurulur.
                _log.LogWarning(e, "İptal listesi çözülemedi ({Yol}); liste sunucudan baştan indirilecek.", yol);
                return null;
            }

            // A document that decodes but has no Kids is treated the same as a missing file.
            if (belge?.Kids is null)
            {
                return null;
            }

            return new RevokedKidState(belge.Kids, belge.Since, belge.SinceId, belge.Files);
        }
    }

    public void Write(RevokedKidState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The SavedAt timestamp is taken before waiting on the lock, so it can be slightly earlier
        // than the actual write.
        var belge = new RevokedKidDocument(state.Kids, state.Since, state.SinceId, DateTimeOffset.UtcNow, state.Files);
        lock (_kilit)
        {
            var yol = Path;
            try
            {
                var dizin = System.IO.Path.GetDirectoryName(yol);
                if (!string.IsNullOrEmpty(dizin))
                {
                    Directory.CreateDirectory(dizin);
                }

                var bayt = _koruma.Protect(Canonical.Bytes(Canonical.Serialize(belge)));
                // The bytes go to a sibling .tmp file and are then moved over the target. A
                // failure during writing leaves the previous file intact rather than a partial
                // one. A leftover .tmp is overwritten by the next attempt.
                var gecici = yol + ".tmp";
                File.WriteAllBytes(gecici, bayt);
                // If any step fails, the exception is logged and swallowed, and the caller gets no
                // signal. The next Read still sees the old file, or nothing.
                File.Move(gecici, yol, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
            {
                // Kalıcılık ikincil hedef.
                _log.LogWarning(e, "İptal listesi yazılamadı ({Yol}); iptal yalnız bu süreçte hatırlanacak.", yol);
            }
        }
    }
}
