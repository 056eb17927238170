/*
 * Holds one user record: identity and contact fields, password hash, role, group and resource
 * lists, plus lockout and session fields. Kopya returns an independent copy with new lists, so
 * editing the copy's lists leaves the original untouched.
 */
namespace Calsalor.Blazor.Auth;

/// <summary>Kullanici deposundaki kayit</summary>
public sealed class CalsalorKullanici
{
    public string KullaniciAdi { get; set; } = string.Empty;
    public string AdSoyad { get; set; } = string.Empty;
    public string Eposta { get; set; } = string.Empty;
    public string Telefon { get; set; } = string.Empty;
    public string ParolaOzeti { get; set; } = string.Empty;
    public List<string> Roller { get; set; } = new();
    public List<string> Gruplar { get; set; } = new();
    public List<string> Kaynaklar { get; set; } = new();
    public bool AktifMi { get; set; } = true;
    /// <summary>
    /// New records start out requiring a password change.
    /// </summary>
    public bool ParolaDegismeli { get; set; } = true;             // yeni kullanicida varsayilan true
    /// <summary>
    /// Defaults to the object's creation moment from the system clock, not from any TimeProvider.
    /// </summary>
    public DateTimeOffset DegisiklikUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Hatali giris sayaci, kilit ve oturum alanlari</summary>
    public int HataliGirisSayisi { get; set; }
    public DateTimeOffset? KilitBitisUtc { get; set; }
    public DateTimeOffset? SonGirisUtc { get; set; }
    public DateTimeOffset? SonHataliGirisUtc { get; set; }
    public int OturumSurumu { get; set; }
    /// <summary>
    /// Ignores case: "Admin" matches a stored "admin".
    /// </summary>
    public bool RolVarMi(string rol) => Roller.Any(r => string.Equals(r, rol, StringComparison.OrdinalIgnoreCase));

    /// <summary>Sayac/oturum alanlari dahil tam kopya</summary>
    public CalsalorKullanici Kopya() => new()
    {
        KullaniciAdi = KullaniciAdi,
        AdSoyad = AdSoyad,
        Eposta = Eposta,
        Telefon = Telefon,
        ParolaOzeti = ParolaOzeti,
        Roller = Roller.ToList(),
        Gruplar = Gruplar.ToList(),
        Kaynaklar = Kaynaklar.ToList(),
        AktifMi = AktifMi,
        ParolaDegismeli = ParolaDegismeli,
        HataliGirisSayisi = HataliGirisSayisi,
        KilitBitisUtc = KilitBitisUtc,
        SonGirisUtc = SonGirisUtc,
        SonHataliGirisUtc = SonHataliGirisUtc,
        DegisiklikUtc = DegisiklikUtc,
        OturumSurumu = OturumSurumu,
    };
}
