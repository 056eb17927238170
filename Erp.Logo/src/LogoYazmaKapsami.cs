namespace Erp.Logo;

/// <summary>Akış boyunca geçerli yazma kapsamının anahtarı.</summary>
public static class LogoYazmaKapsami
{
    /// <summary>Geçerli kapsam anahtarı; kapsam yoksa <c>null</c>.</summary>
    public static string? Anahtar => Gecerli.Value;

    /// <summary>Yeni bir kapsam açar; kapatılınca önceki kapsam geri gelir.</summary>
    public static IDisposable Ac(string kaynakAnahtari)
    {
        if (string.IsNullOrWhiteSpace(kaynakAnahtari))
            throw new ArgumentException("Kapsam anahtarı boş olamaz.", nameof(kaynakAnahtari));
        var onceki = Gecerli.Value;
        // The key is stored trimmed, so " A1 " and "A1" open the same scope.
        Gecerli.Value = kaynakAnahtari.Trim();
        return new Kapat(onceki);
    }

    /// <summary>
    /// AsyncLocal keeps the value with the current async flow, so concurrent flows each see their
    /// own scope, and awaits inside a flow keep it.
    /// </summary>
    private static readonly AsyncLocal<string?> Gecerli = new();

    private sealed class Kapat : IDisposable
    {
        private bool _bitti;
        private readonly string? _onceki;
        public Kapat(string? onceki) => _onceki = onceki;

        public void Dispose()
        {
            // Disposing twice restores the previous scope only once, so a second Dispose cannot
            // overwrite a scope opened later.
            if (_bitti) return;
            _bitti = true;
            Gecerli.Value = _onceki;
        }
    }
}
