using SqlSunucu;

namespace BorcTakip.Tests.Ortak;

/// <summary>SQL Server yerine geçen sunucuyu (stubs/SqlSunucu) boş bir portta, geçici bir klasörde başlatır;
/// her test kendi veritabanını <see cref="YeniVeritabani"/> ile alır.</summary>
public sealed class SqlSunucuFixture : IDisposable
{
    private readonly string _klasor = Path.Combine(Path.GetTempPath(), "sqlsunucu-" + Guid.NewGuid().ToString("N"));

    public SqlSunucuFixture() => Sunucu = TdsSunucu.Baslat(_klasor);

    public TdsSunucu Sunucu { get; }

    /// <summary>master veritabanına bağlantı dizesi.</summary>
    public string Master => Sunucu.BaglantiDizesi();

    /// <summary>Yeni, boş bir veritabanı oluşturur ve bağlantı dizesini döner.</summary>
    public string YeniVeritabani(string onek = "Test")
    {
        var ad = onek + "_" + Guid.NewGuid().ToString("N")[..12];
        Sunucu.VeritabaniOlustur(ad);
        return Sunucu.BaglantiDizesi(ad);
    }

    public void Dispose()
    {
        Sunucu.DisposeAsync().AsTask().Wait();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_klasor, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
