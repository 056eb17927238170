namespace Erp.Logo;

/// <summary>Yazım katmanının Logo bağlantı girdileri; kapı (<see cref="LogoYazmaKapisi"/>) Firma alanını denetler.</summary>
public record LogoBaglantiAyari
{
    public const int VarsayilanFirma = 901;
    /// <summary>Korunan (canlı) firma numaraları — virgülle.</summary>
    public const string VarsayilanKorunanFirmalar = "1";

    public string Kanal { get; init; } = LogoKanallari.Kapali;
    public string SqlSunucu { get; init; } = "";
    public string SqlVeritabani { get; init; } = "";
    public bool SqlWindowsAuth { get; init; } = true;
    public string SqlKullanici { get; init; } = "";
    public string SqlParola { get; init; } = "";
    /// <summary>
    /// The default 901 is outside the default protected set, so it is writable without approval
    /// unless an allow list excludes it.
    /// </summary>
    public int Firma { get; init; } = VarsayilanFirma;
    public int Donem { get; init; } = 1;
    public string LogoKullanici { get; init; } = "";
    public string LogoParola { get; init; } = "";
    /// <summary>Firma-bazlı koruma kümesi ("901,951"...). 1 her zaman güvenli tarafta dahildir.</summary>
    public string KorunanFirmalar { get; init; } = VarsayilanKorunanFirmalar;

    /// <summary>Firma-bazlı yazma onayı: Logo yazma için (a) hedef firma korunmuyorsa yazma serbest,
    /// (b) hedef korunan firmaysa bu alan == hedef firma olmalı.</summary>
    public int? CanliOnayFirma { get; init; } = null;
    public string WorkerYolu { get; init; } = "";
    public string LoginUzantisi { get; init; } = "";

    /// <summary>Erişim izinli firma numaraları — virgülle. BOŞ = sınırsız.
    /// Dolu ise listede olmayan firmalar korunan sayılır.</summary>
    public string IzinliFirmalar { get; init; } = "";

    public string BridgeAdresi { get; init; } = "";
    public const string VarsayilanBridgeAdresi = "https://bridge.ornek.example";
    public string BridgeAjan { get; init; } = "";
    public string BridgeApiAnahtari { get; init; } = "";

    /// <summary>Korunan (canlı) firma kümesini çözümler. "1" her zaman küme içindedir (fail-safe).</summary>
    public static IReadOnlySet<int> KorunanFirmalarCoz(string? metin)
    {
        // Company 1 is added before parsing, so no text, including empty or null, can remove it
        // from the protected set.
        var kume = new HashSet<int> { 1 };
        // Empty tokens from repeated separators fail parsing and are skipped; zero, negative and
        // duplicate numbers add nothing.
        foreach (var t in (metin ?? "").Split(',', ';', ' '))
            if (int.TryParse(t, out var n) && n > 0) kume.Add(n);
        return kume;
    }
    public IReadOnlySet<int> KorunanKume => KorunanFirmalarCoz(KorunanFirmalar);

    /// <summary>Erişim izinli firma kümesini çözümler (boş = sınırsız).</summary>
    public static IReadOnlySet<int> IzinliFirmalarCoz(string? metin)
    {
        // No seed here: an empty result means there is no allow list.
        var kume = new HashSet<int>();
        foreach (var t in (metin ?? "").Split(',', ';', ' '))
            if (int.TryParse(t, out var n) && n > 0) kume.Add(n);
        return kume;
    }
    public IReadOnlySet<int> IzinliKume => IzinliFirmalarCoz(IzinliFirmalar);

    /// <summary>
    /// Example: protected "951", allowed "901,902": 903 is protected, 901 is not, and 1 always is.
    /// </summary>
    public bool FirmaKorunan => KorunanKume.Contains(Firma) || (IzinliKume.Count > 0 && !IzinliKume.Contains(Firma));
}
