using BorcTakip.Core.Tanimlar;

namespace BorcTakip.Core.Calisma;

/// <summary>
/// Bir kapama çalışmasının başlık kaydı: hangi tanımdan, hangi firma/dönemde, hangi kiple ve
/// hangi durumda. Plan ve sonuç ayrı tutulur (<see cref="KapamaCalismaVerisi"/>).
/// </summary>
public sealed record KapamaCalismasi
{
    public Guid Id { get; init; }
    public Guid TanimId { get; init; }
    public string TanimAdi { get; init; } = "";
    public int Firma { get; init; }
    public int Donem { get; init; }

    /// <summary>Çalışmayı başlatan tetik (ajanın <c>Tetik</c> adı).</summary>
    public string Tetik { get; init; } = "";
    public string? Kullanici { get; init; }
    public UygulamaKipi Kip { get; init; }
    public CalismaDurumu Durum { get; init; }
    public DateTimeOffset Olusturma { get; init; }

    /// <summary>Planın parmak izi; onay anında Logo'nun değişip değişmediğini gösterir.</summary>
    public string? ParmakIzi { get; init; }
    public int CariSayisi { get; init; }
    public int EslesmeSayisi { get; init; }
    public decimal KapanacakToplam { get; init; }
    public decimal KapatilanToplam { get; init; }
    public int KapatilanSatir { get; init; }

    // ── ONAY ─────────────────────────────────────────────────────
    public DateTimeOffset? OnaySonTarih { get; init; }
    public string? Onaylayan { get; init; }
    public DateTimeOffset? OnayZamani { get; init; }
    /// <summary>Dış onay (LogoSurec) süreci; <c>null</c> = onay uygulama içinde.</summary>
    public int? LogoSurecId { get; init; }
    public string? LogoSurecUrl { get; init; }
    /// <summary>Dış onayda bekleyen adımın adı.</summary>
    public string? LogoSurecAdim { get; init; }

    /// <summary>Bu çalışmayı doğuran onaylı çalışma.</summary>
    public Guid? OncekiCalisma { get; init; }
    /// <summary>Bu çalışmanın onayıyla başlayan çalışma.</summary>
    public Guid? SonrakiCalisma { get; init; }

    /// <summary>Yazılan Logo sunucusu ve veritabanı; geri alma yalnız aynısına yapılır.</summary>
    public string? LogoSunucu { get; init; }
    public string? LogoVeritabani { get; init; }
    public string? Not { get; init; }
}

/// <summary>Çalışmanın yaşam döngüsündeki yeri. Sayısal değeri tabloya yazılır; değiştirmeyin.</summary>
public enum CalismaDurumu : byte
{
    /// <summary>Yalnız rapor: plan çıkarıldı, Logo'ya yazılmadı.</summary>
    Onizleme = 0,
    OnayBekliyor = 1,
    /// <summary>Onaylandı; uygulaması sonraki çalışmada.</summary>
    Onaylandi = 2,
    /// <summary>Logo'ya yazılıyor.</summary>
    Uygulaniyor = 3,
    Uygulandi = 4,
    KismiUygulandi = 5,
    Hata = 6,
    /// <summary>Kapatılacak hareket çıkmadı.</summary>
    Bos = 7,
    Reddedildi = 8,
    SuresiDoldu = 9,
    /// <summary>Onay anında Logo değişmişti; plan uygulanmadı.</summary>
    PlanDegisti = 10,
    /// <summary>Servis yazım sırasında durdu.</summary>
    YaridaKaldi = 11,
    GeriAlindi = 12,
    KismiGeriAlindi = 13,
}
