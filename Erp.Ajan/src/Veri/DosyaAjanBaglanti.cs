/*
 * Supplies the agent connection string, preferring ConnectionStrings:Ajan from configuration over
 * a string stored encrypted with Data Protection in baglanti.dat. The file is decrypted once, in
 * the constructor. Kaydet encrypts and writes a new string and also updates the in-memory copy, so
 * the file is not read again.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;

namespace Erp.Ajan.Veri;

/// <summary>Bağlantı dizesi veri klasöründeki <c>baglanti.dat</c> dosyasında Data
/// Protection ile korunur. <c>appsettings</c>'teki ConnectionStrings:Ajan doluysa dosya
/// yerine o kullanılır.</summary>
public sealed class DosyaAjanBaglanti : IAjanBaglanti
{
    public const string AyarAdi = "Ajan";

    private readonly string _yol;
    private readonly IDataProtector _p;
    private readonly string? _yapilandirma;
    private string? _dosyadan;

    public DosyaAjanBaglanti(IConfiguration cfg, AjanSecenekleri s, IDataProtectionProvider dp)
    {
        _yol = Path.Combine(s.VeriKlasoruYolu(), "baglanti.dat");
        // This purpose string must not change: a payload can only be unprotected by a protector
        // created with the same purpose.
        _p = dp.CreateProtector("Erp.Ajan.Baglanti.v1");
        _yapilandirma = cfg.GetConnectionString(AyarAdi);
        _dosyadan = Oku();
    }

    /// <summary>
    /// While the configured string is non-blank it always wins, so a value saved with Kaydet is
    /// stored but not returned by this instance.
    /// </summary>
    public string BaglantiDizesi => string.IsNullOrWhiteSpace(_yapilandirma)
        ? _dosyadan ?? ""
        : _yapilandirma!;

    /// <summary>Bağlantı dizesi appsettings'ten mi geliyor.</summary>
    public bool YapilandirmadanGeliyor => !string.IsNullOrWhiteSpace(_yapilandirma);

    /// <summary>Dosya bu makinede çözülemediyse true.</summary>
    public bool Bozuk { get; private set; }

    public void Kaydet(string baglantiDizesi)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_yol)!);
        File.WriteAllText(_yol, _p.Protect(baglantiDizesi));
        _dosyadan = baglantiDizesi;
        Bozuk = false;
    }

    private string? Oku()
    {
        if (!File.Exists(_yol)) return "";
        // A missing file and a failed decryption both yield "", which leaves BaglantiDizesi empty;
        // only the decryption failure sets Bozuk.
        try { return _p.Unprotect(File.ReadAllText(_yol).Trim()); }
        catch (CryptographicException) { Bozuk = true; return ""; }
    }
}
