namespace Calsalor.Blazor;

/// <summary>
/// Grid kolonlarının görünürlüğü için «ilk görüldüğünde gizle» kuralı: sonradan eklenen ve başlangıçta gizli
/// işaretlenen bir kolon, ilk görüldüğü anda gizli kolonlar listesine eklenir.
/// </summary>
/// <remarks>
/// Daha önce görülmüş kolonlara dokunulmaz; böylece kullanıcının sonradan yaptığı görünürlük değişiklikleri korunur.
/// </remarks>
public static class CalsalorGridKolonGorunurluk
{
    /// <summary>
    /// <paramref name="kolonlar"/> içindeki her kolonu <paramref name="gorulen"/> kümesine ekler; daha önce görülmemiş ve
    /// başlangıçta gizli işaretli kolonları <paramref name="gizli"/> kümesine ekler.
    /// </summary>
    public static void YeniKolonlariGizle(
        IEnumerable<(string Unvan, bool IlkGizli)> kolonlar,
        ISet<string> gorulen,
        ISet<string> gizli)
    {
        // Add returns false for a title already seen, so the hide rule runs only on first sight. A
        // column seen earlier as visible is never hidden later, even if its initial flag changes.
        foreach (var (unvan, ilkGizli) in kolonlar)
            if (gorulen.Add(unvan) && ilkGizli)
                gizli.Add(unvan);
    }
}
