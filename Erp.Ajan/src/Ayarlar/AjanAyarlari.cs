/*
 * Gives typed access to key-value settings stored in an IAyarDeposu. Reads parse stored text into
 * strings, invariant-culture integers, booleans or JSON objects, and fall back to the caller's
 * default when a value is missing or cannot be parsed. Writes format values back in the same form.
 * Secrets take a separate path: they are protected by the ISirKoruyucu before they go to the
 * store's protected column, and they are decrypted on read. The result is a SirDurumu that tells
 * "not stored" apart from "stored but cannot be decrypted".
 */
using System.Globalization;
using System.Text.Json;

namespace Erp.Ajan.Ayarlar;

/// <summary>Tek bir sırrın arayüzde gösterilecek durumu.</summary>
public sealed record SirDurumu(string Deger, bool Kayitli, bool Bozuk);

/// <summary>Anahtar-değer ayarlarını tipli yükler/kaydeder; sırları korunmuş olarak saklar.</summary>
public sealed class AjanAyarlari(IAyarDeposu depo, ISirKoruyucu koruyucu)
{
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive property matching. NesneAsync and
    /// NesneYazAsync share this one instance so that what one writes, the other reads back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The default is used only when the store returns null; a stored empty string is returned as
    /// is.
    /// </summary>
    public async Task<string?> MetinAsync(string anahtar, string? varsayilan = "", CancellationToken ct = default) =>
        await depo.OkuAsync(anahtar, ct) ?? varsayilan;

    public Task MetinYazAsync(string anahtar, string? deger, CancellationToken ct = default) => depo.YazAsync(anahtar, deger!, ct);

    public async Task<int> SayiAsync(string anahtar, int varsayilan, CancellationToken ct = default)
    {
        var s = await depo.OkuAsync(anahtar, ct);
        return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : varsayilan;
    }

    public Task SayiYazAsync(string anahtar, int deger, CancellationToken ct = default) =>
        depo.YazAsync(anahtar, deger.ToString(CultureInfo.InvariantCulture), ct);

    public async Task<bool> MantiksalAsync(string anahtar, bool varsayilan, CancellationToken ct = default)
    {
        var s = await depo.OkuAsync(anahtar, ct);
        // A missing key gives the default. Text that bool.TryParse accepts, such as "True", gives
        // its value. Any other text is true only if it is exactly "1", so "0" or "yes" give false
        // rather than the default.
        return s is null ? varsayilan : bool.TryParse(s, out var b) ? b : s == "1";
    }

    public Task MantiksalYazAsync(string anahtar, bool deger, CancellationToken ct = default) =>
        depo.YazAsync(anahtar, deger ? "true" : "false", ct);

    public async Task<T?> NesneAsync<T>(string anahtar, CancellationToken ct = default)
    {
        var s = await depo.OkuAsync(anahtar, ct);
        if (string.IsNullOrWhiteSpace(s)) return default;
        // Blank text and malformed JSON both yield default(T), so a caller sees the same result
        // for a missing object and an unreadable one.
        try { return JsonSerializer.Deserialize<T>(s, Json); } catch (JsonException) { return default; }
    }

    public Task NesneYazAsync<T>(string anahtar, T deger, CancellationToken ct = default) =>
        depo.YazAsync(anahtar, JsonSerializer.Serialize(deger, Json), ct);

    /// <summary>Sırrın durumu: çözülmüş değer, kayıtlı mı, çözülemedi mi.</summary>
    public async Task<SirDurumu> SirAsync(string anahtar, CancellationToken ct = default)
    {
        var k = await depo.KorunmusOkuAsync(anahtar, ct);
        // A null or empty protected value counts as not stored.
        if (string.IsNullOrEmpty(k)) return new("", false, false);
        var duz = koruyucu.Coz(k);
        // Coz returns null when decryption fails. That case is reported as stored and broken with
        // an empty value, so it is not confused with a missing secret.
        return duz == null ? new("", true, true) : new(duz, true, false);
    }

    public Task SirYazAsync(string anahtar, string duz, CancellationToken ct = default)
    {
        // An empty secret writes nothing and keeps the existing one; use SirSilAsync to clear a
        // secret.
        if (string.IsNullOrEmpty(duz)) return Task.CompletedTask;
        return depo.KorunmusYazAsync(anahtar, koruyucu.Koru(duz), ct);
    }

    /// <summary>
    /// Writes null as the protected value. The memory store then keeps the key with both parts
    /// null, which SirAsync reports as not stored.
    /// </summary>
    public Task SirSilAsync(string anahtar, CancellationToken ct = default) => depo.KorunmusYazAsync(anahtar, null!, ct);

    public Task<IReadOnlyDictionary<string, string?>> TumuAsync(CancellationToken ct = default) => depo.TumuAsync(ct);
}
