namespace Erp.Update.Applier;

/// <summary>
/// Makine genelinde (SYSTEM günlük görevi ile elle koşan yönetici aynı kilidi
/// görsün diye <c>Global\</c> ad alanı) adlandırılmış <see cref="Mutex"/>: tek
/// uygulayıcı koşusu. Platform desteklemiyorsa nesne hiç sahiplenmeden
/// oluşur ve koşu kilitsiz sürer — kilit eksikliği kurulumu durduramaz.
/// </summary>
internal sealed class SureclerArasiKilit : IDisposable
{
    private readonly Mutex? _mutex;

    public SureclerArasiKilit(string anahtar)
    {
        // The key is sanitized so a backslash cannot add another namespace level to the mutex
        // name.
        var ad = @"Global\ErpUpdate-" + Guvenli(anahtar);
        try
        {
            // initiallyOwned only takes effect when this call created the mutex; "yeni" false
            // means another process holds the name.
            _mutex   = new Mutex(initiallyOwned: true, name: ad, out var yeni);
            Alindi   = yeni;
            if (!Alindi)
            {
                // Mutex zaten var: başka bir koşu tutuyor.
                _mutex.Dispose();
                // Nulled so Dispose does not try to release a mutex this run never owned.
                _mutex = null;
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // İzin yok ya da platform desteği yok: kilitsiz devam, kurulum aksamaz.
            _mutex = null;
            // Reporting taken here means two runs can overlap when the mutex cannot be opened.
            Alindi = true;
        }
    }

    /// <summary>
    /// Bu koşu kilidi aldı mı. <c>false</c> yalnız gerçek çakışmada —
    /// erişilemeyen ortamda <c>true</c> (kilit garantisi verilmez, çalışmayı kesmez).
    /// </summary>
    public bool Alindi { get; }

    public void Dispose()
    {
        if (_mutex is null) return;
        // ReleaseMutex must run on the thread that acquired it; after an await the thread may
        // differ, hence the catch.
        try { _mutex.ReleaseMutex(); }
        catch (ApplicationException) { } // Alınmamışsa ya da başka iş parçacığındaysa.
        _mutex.Dispose();
    }

    private static string Guvenli(string ad)
    {
        if (string.IsNullOrWhiteSpace(ad)) return "varsayilan";
        // Ad alanı ayracı (\) gibi karakterler kilit adına girmesin.
        var temiz = new string([.. ad.Trim().Select(static c => char.IsLetterOrDigit(c) ? c : '_')]);
        // Capped at 64 characters; two long keys sharing the first 64 characters share one lock.
        return temiz.Length <= 64 ? temiz : temiz[..64];
    }
}
