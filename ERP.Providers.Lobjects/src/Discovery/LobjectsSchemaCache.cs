using System.IO.Compression;

using System.Text.Json;

using ERP.Shared.Contracts;

namespace ERP.Providers.Lobjects.Discovery;

/// <summary>
/// Stores gzip-compressed JSON snapshots on disk; the filename is the fingerprint.
/// </summary>
public sealed class LobjectsSchemaCache
{
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
    };

    private readonly string _root;

    /// <summary>
    /// Default cache directory is
    /// <c>%ProgramData%\ERP\Bridge\schemas</c>, or <c>schemas-cache</c> under the
    /// application base directory when that is not accessible. Pass
    /// <paramref name="rootDir"/> to override.
    /// </summary>
    public LobjectsSchemaCache(string? rootDir = null)
    {
        _root = rootDir ?? DefaultRoot();
        // Creates the root up front, so a directory that cannot be created fails here and not on
        // the first save.
        Directory.CreateDirectory(_root);
    }

    /// <summary>Filesystem path the cache writes to.</summary>
    public string RootDirectory => _root;

    /// <summary>
    /// Writes <paramref name="snapshot"/> to <c>{fingerprint}.json.gz</c>
    /// and updates the <c>current.fingerprint</c> sidecar so the latest
    /// snapshot can be found by value.
    /// </summary>
    public async Task SaveAsync(LogoSchemaSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Snapshots with the same fingerprint overwrite each other; the fingerprint is used
        // directly as the file name.
        var path = Path.Combine(_root, snapshot.Fingerprint + ".json.gz");
        await using (var fs = File.Create(path))
        await using (var gz = new GZipStream(fs, CompressionLevel.Optimal))
        {
            await JsonSerializer.SerializeAsync(gz, snapshot, JsonOpts, cancellationToken).ConfigureAwait(false);
        }

        // The pointer is written only after the gzip stream is closed, so it never names a file
        // that is still being written.
        await File.WriteAllTextAsync(
            Path.Combine(_root, "current.fingerprint"),
            snapshot.Fingerprint,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Returns the snapshot for <paramref name="fingerprint"/> or <c>null</c>.</summary>
    public async Task<LogoSchemaSnapshot?> LoadAsync(string fingerprint, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);
        var path = Path.Combine(_root, fingerprint + ".json.gz");
        // A missing file gives null and not an exception; a corrupt file still throws while it is
        // decompressed or deserialized.
        if (!File.Exists(path))
        {
            return null;
        }

        await using var fs = File.OpenRead(path);
        await using var gz = new GZipStream(fs, CompressionMode.Decompress);
        return await JsonSerializer.DeserializeAsync<LogoSchemaSnapshot>(gz, JsonOpts, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Returns the last-known good snapshot, or <c>null</c> if nothing is cached yet.</summary>
    public async Task<LogoSchemaSnapshot?> LoadCurrentAsync(CancellationToken cancellationToken = default)
    {
        var pointer = Path.Combine(_root, "current.fingerprint");
        if (!File.Exists(pointer))
        {
            return null;
        }

        // Trim drops a trailing newline or spaces, so a pointer edited by hand still matches the
        // file name.
        var fingerprint = (await File.ReadAllTextAsync(pointer, cancellationToken).ConfigureAwait(false)).Trim();
        return string.IsNullOrWhiteSpace(fingerprint)
            ? null
            : await LoadAsync(fingerprint, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Lists fingerprints currently on disk, alphabetical order.</summary>
    public IReadOnlyList<string> ListFingerprints()
    {
        if (!Directory.Exists(_root))
        {
            return Array.Empty<string>();
        }

        // Two extension strips turn "abc.json.gz" into "abc". Ordinal order makes the listing the
        // same on every machine and culture.
        return Directory.EnumerateFiles(_root, "*.json.gz")
            .Select(p => Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(p)))
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToArray();
    }

    private static string DefaultRoot()
    {
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (!string.IsNullOrEmpty(common))
        {
            // Only access denial falls back to the base directory; other I/O errors propagate out
            // of the constructor.
            try
            {
                var dir = Path.Combine(common, "ERP", "Bridge", "schemas");
                Directory.CreateDirectory(dir);
                return dir;
            }
            catch (UnauthorizedAccessException)
            {
                // fall through
            }
        }

        return Path.Combine(AppContext.BaseDirectory, "schemas-cache");
    }
}
