namespace BorcTakip.Core.Tanimlar;

/// <summary>Tanımın Logo'ya yazma kipi. Adı tanım JSON'una yazılır.</summary>
public enum UygulamaKipi
{
    /// <summary>Yalnız rapor; Logo'ya yazılmaz.</summary>
    YalnizRapor = 0,
    /// <summary>Plan onaya sunulur, onaylanınca kapatılır.</summary>
    OnayBekle = 1,
    /// <summary>Plan firma/dönem kilidi altında hemen kapatılır.</summary>
    DogrudanKapat = 2,
}

/// <summary>Cari kodu süzgecinin biçimi.</summary>
public enum CariKoduTipi
{
    /// <summary>Süzgeç yok: bütün cariler.</summary>
    Hepsi = 0,
    Tek = 1,
    Aralik = 2,
    /// <summary>Joker kalıbı (* ve ?).</summary>
    Joker = 3,
}

/// <summary>Tanımın ne zaman çalıştığı.</summary>
public enum Tetikleme
{
    /// <summary>Yalnız elle.</summary>
    Elle = 0,
    /// <summary>Tanımdaki zamanlamayla.</summary>
    ZamaniGelince = 1,
    /// <summary>İzleme aralığında yeni aday çıkınca.</summary>
    Otomatik = 2,
}

/// <summary>Kapama tanımlarını okuyan taraf (işin ve ekranların gördüğü).</summary>
public interface ITanimOkuyucu
{
    /// <summary>Silinmemiş tanımlar, ada göre.</summary>
    Task<List<TanimOzeti>> ListeAsync(CancellationToken ct = default);
    /// <summary>Silinmemiş tanım; yoksa <c>null</c>.</summary>
    Task<KapamaTanimi?> GetirAsync(Guid id, CancellationToken ct = default);
    /// <summary>Silinmiş tanımlar da dahil.</summary>
    Task<KapamaTanimi?> GetirSilinenDahilAsync(Guid id, CancellationToken ct = default);
}
