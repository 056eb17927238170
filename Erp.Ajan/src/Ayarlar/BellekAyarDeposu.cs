/*
 * Keeps settings in process memory for the life of the process. Each key holds a plain value and a
 * protected value. Keys are compared case-insensitively, and one lock serializes every read and
 * write.
 */
namespace Erp.Ajan.Ayarlar;

/// <summary>Ayarları bellekte tutan depo (süreç yaşadığı sürece geçerli).</summary>
public sealed class BellekAyarDeposu : IAyarDeposu
{
    /// <summary>
    /// Each write replaces the whole pair. Writing a plain value therefore clears the protected
    /// one, and the reverse, so a key holds only one kind at a time.
    /// </summary>
    private readonly Dictionary<string, (string? Deger, string? Korunmus)> _d = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _kilit = new();

    public Task<string?> OkuAsync(string anahtar, CancellationToken ct = default)
    {
        lock (_kilit) return Task.FromResult(_d.TryGetValue(anahtar, out var x) ? x.Deger : null);
    }

    public Task<string?> KorunmusOkuAsync(string anahtar, CancellationToken ct = default)
    {
        lock (_kilit) return Task.FromResult(_d.TryGetValue(anahtar, out var x) ? x.Korunmus : null);
    }

    public Task YazAsync(string anahtar, string deger, CancellationToken ct = default)
    {
        lock (_kilit) _d[anahtar] = (deger, null);
        return Task.CompletedTask;
    }

    public Task KorunmusYazAsync(string anahtar, string korunmusDeger, CancellationToken ct = default)
    {
        lock (_kilit) _d[anahtar] = (null, korunmusDeger);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyDictionary<string, string?>> TumuAsync(CancellationToken ct = default)
    {
        // Returns a snapshot copy of the plain values only. A key that holds only a protected
        // value appears with null.
        lock (_kilit) return Task.FromResult<IReadOnlyDictionary<string, string?>>(
            _d.ToDictionary(x => x.Key, x => x.Value.Deger, StringComparer.OrdinalIgnoreCase));
    }
}
