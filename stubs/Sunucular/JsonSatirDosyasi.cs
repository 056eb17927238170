// Stand-in yardımcısı: stubs/Sunucular'daki servislerin aldıklarını JSON satırları olarak sakladığı dosyalar.
namespace Sunucular;

/// <summary>Bir dosyanın sonuna, aynı anda gelen isteklerde karışmadan, tek satır ekler.</summary>
public static class JsonSatirDosyasi
{
    private static readonly SemaphoreSlim Kilit = new(1, 1);

    /// <summary>Klasörü gerekirse oluşturur ve <paramref name="satir"/>'ı satır sonuyla ekler.</summary>
    public static async Task EkleAsync(string dosya, string satir)
    {
        await Kilit.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dosya))!);
            await File.AppendAllTextAsync(dosya, satir + "\n");
        }
        finally { Kilit.Release(); }
    }
}
