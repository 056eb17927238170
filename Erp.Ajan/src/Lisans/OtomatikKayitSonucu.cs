namespace Erp.Ajan.Lisans;

/// <summary>
/// Otomatik kayıt akışının sonucu.
/// Anahtar (<see cref="Deger"/>) yalnız <c>Durum == Hazir</c> iken tutulur; başka durumlarda boştur.
/// </summary>
public sealed class OtomatikKayitSonucu
{
    internal OtomatikKayitSonucu(OtomatikKayitDurumu durum, string? deger = null)
    {
        Durum = durum;
        // Any state other than Hazir drops the given value, so a key passed with Bekliyor or Iptal
        // is never kept; a null or whitespace key under Hazir becomes empty after Trim.
        Deger = durum == OtomatikKayitDurumu.Hazir ? (deger ?? string.Empty).Trim() : string.Empty;
    }

    /// <summary>Otomatik kayıt kapalı.</summary>
    public static OtomatikKayitSonucu Kapali { get; } = new(OtomatikKayitDurumu.Kapali);

    public OtomatikKayitDurumu Durum { get; }

    /// <summary>API anahtarı (yalnız Durum == Hazir iken).</summary>
    internal string Deger { get; }

    /// <summary>
    /// Can be false even when Durum is Hazir, if the key was null or only whitespace.
    /// </summary>
    public bool AnahtarVar => Deger.Length > 0;

    internal static OtomatikKayitSonucu Yeni(OtomatikKayitDurumu durum, string? deger = null) => new(durum, deger);

    public static OtomatikKayitSonucu Uyarla(OtomatikKayitDurumu durum, string? anahtar = null)
        => new(durum, anahtar);

    /// <summary>
    /// Sunucu yanıtını <see cref="OtomatikKayitSonucu"/> iskeletine çevirir.
    /// "Blocked" → Iptal; anahtar geldiyse → Hazir; aksi halde → Bekliyor.
    /// </summary>
    internal static OtomatikKayitSonucu YanittanCevir(string? state, string? apiKey)
    {
        // Blocked wins over a returned key: a response carrying both still yields Iptal with no
        // key.
        if (string.Equals(state, "Blocked", StringComparison.OrdinalIgnoreCase))
            return new OtomatikKayitSonucu(OtomatikKayitDurumu.Iptal);
        // A whitespace-only key counts as absent and maps to Bekliyor, not Hazir.
        return !string.IsNullOrWhiteSpace(apiKey)
            ? new OtomatikKayitSonucu(OtomatikKayitDurumu.Hazir, apiKey)
            : new OtomatikKayitSonucu(OtomatikKayitDurumu.Bekliyor);
    }

    // Anahtar düz metin bir sır: ToString onu taşımaz, yalnız durumu gösterir.
    public override string ToString() => $"OtomatikKayit({Durum})";
}
