namespace Erp.Ajan.Calisma;

/// <summary>
/// Çalışmalarda üretilen dosyaların saklandığı yerel arşiv. Çalışma başına bir klasör.
/// <code>&lt;veri klasörü&gt;\arsiv\yyyy\MM\&lt;calisma-id&gt;\</code>
/// </summary>
public sealed class CalismaArsivi
{
    private AjanSecenekleri _secenekler;

    public CalismaArsivi(AjanSecenekleri s) => _secenekler = s;

    public string Kok => Path.Combine(_secenekler.VeriKlasoruYolu(), "arsiv");

    /// <summary>
    /// Year and month come from local time, so a run near midnight on the last day of a month goes
    /// into the local month's folder.
    /// </summary>
    public string Klasor(Guid id, DateTimeOffset zaman)
        => Path.Combine(Kok, zaman.ToLocalTime().ToString("yyyy"), zaman.ToLocalTime().ToString("MM"),
                        id.ToString("N"));

    public async Task<string> YazAsync(string klasor, string dosyaAdi, byte[] icerik,
                                       CancellationToken ct = default)
    {
        Directory.CreateDirectory(klasor);
        var yol = Path.Combine(klasor, Guvenli(dosyaAdi));
        await File.WriteAllBytesAsync(yol, icerik, ct);
        return yol;
    }

    /// <summary>Tanılama sekmesi: bir çalışmanın arşiv klasöründeki dosyalar.</summary>
    public IReadOnlyList<string> Dosyalar(string klasor)
    {
        if (string.IsNullOrWhiteSpace(klasor) || !IcindeMi(klasor) || !Directory.Exists(klasor))
            return [];
        // Sorting is case-insensitive so the listing order stays stable across runs.
        return Directory.GetFiles(klasor).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public byte[]? Oku(string klasor, string dosyaAdi)
    {
        // The folder is checked first, then the full file path again after combining, since both
        // must stay under the root.
        if (string.IsNullOrWhiteSpace(klasor) || !IcindeMi(klasor)) return null;
        var yol = Path.GetFullPath(Path.Combine(klasor, Guvenli(dosyaAdi)));
        return IcindeMi(yol) && File.Exists(yol) ? File.ReadAllBytes(yol) : null;
    }

    /// <summary>Saklama süresini (günde bir, zamanlayıcıdan) geçmiş çalışma klasörlerini siler.
    /// Klasör adı 32 karakterlik çalışma kimliği taşıdığı için yalnız onlar silinir.</summary>
    public int Temizle(DateTimeOffset simdi)
    {
        // Zero or negative retention turns pruning off.
        if (_secenekler.ArsivSaklamaGun <= 0 || !Directory.Exists(Kok)) return 0;
        var sinir = simdi.LocalDateTime.AddDays(-_secenekler.ArsivSaklamaGun);
        var silinen = 0;
        // The listing is materialised first, because deleting while enumerating would change the
        // tree being walked.
        foreach (var dizin in Directory.EnumerateDirectories(Kok, "*", SearchOption.AllDirectories).ToList())
        {
            // Only 32-character names match a Guid in "N" format, so the year and month folders
            // are never deleted.
            if (Path.GetFileName(dizin).Length != 32) continue;
            // A folder may already be gone if its parent was removed earlier in this pass.
            if (!Directory.Exists(dizin) || Directory.GetLastWriteTime(dizin) >= sinir) continue;
            try { Directory.Delete(dizin, recursive: true); silinen++; }
            catch (IOException) { /* dosya kilitliyse sonraki turda olur */ }
            catch (UnauthorizedAccessException) { }
        }
        return silinen;
    }

    /// <summary>Geçit: yol KÖK'ün içinde mi (dosya adıyla gelse de "..\..\" hilesiyle değil).</summary>
    internal bool IcindeMi(string yol)
    {
        // The trailing separator keeps a sibling such as "arsiv2" from passing as inside "arsiv".
        var kok = Path.GetFullPath(Kok).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(yol).StartsWith(kok, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Dosya ADI yalnız: yol ayraçları ve geçersiz karakterler temizlenir, böylece
    /// dosya CalismaArsivi.Kök'ün dışına asla çıkmaz.</summary>
    internal static string Guvenli(string ad)
    {
        // Only the file name is kept, which drops any directory part such as "..\".
        var x = Path.GetFileName(ad);
        foreach (var g in Path.GetInvalidFileNameChars()) x = x.Replace(g, '_');
        // An empty or blank result falls back to "dosya", so a file is always written with some
        // name.
        return string.IsNullOrWhiteSpace(x) ? "dosya" : x;
    }
}
