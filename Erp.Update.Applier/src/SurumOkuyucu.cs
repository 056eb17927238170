using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Erp.Update.Applier;

/// <summary>
/// Paketin sürümünü ve çalışan servisin sağlık adresini bulur.
/// </summary>
public static partial class SurumOkuyucu
{
    private const string SaglikYolu = "/healthz";

    /// <summary>Bütün arayüzleri dinleme imzaları — adres olarak
    /// kullanılamaz; yerel adrese çevrilir.</summary>
    private static readonly string[] Jokerler = ["+", "*", "0.0.0.0", "[::]", "::"];

    /// <summary>
    /// <c>sc qc</c> çıktısındaki <c>--urls</c> değeri; değer boşluğa ya da
    /// tırnağa kadar okunur.
    /// </summary>
    [GeneratedRegex(@"--urls[=\s]+(?<a>[^\s""']+)", RegexOptions.IgnoreCase, 2000)]
    private static partial Regex UrlsKalibi();

    /// <summary>Sürüm metnini ilk <c>+</c>, boşluk ya da sekmeden önceki
    /// kısma indirger; boş kalırsa null.</summary>
    public static string? Temizle(string? surum)
    {
        if (string.IsNullOrWhiteSpace(surum)) return null;
        var t = surum.Trim();
        // Yapı metadatası (+...) ve boşluktan sonraki ekler atılır.
        var plus = t.IndexOfAny(['+', ' ', '\t']);
        if (plus >= 0) t = t[..plus];
        return t.Length == 0 ? null : t;
    }

    /// <summary>Exe'nin kendi derleme-zamanı metadata'sı.
    /// Çözülemezse null — erişim hatası ya da silinmiş dosya çökme değildir.</summary>
    public static string? DosyaSurumu(string? exeYolu)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(exeYolu) || !File.Exists(exeYolu)) return null;
            var bilgi = FileVersionInfo.GetVersionInfo(exeYolu);
            // ProductVersion is preferred because it can carry the informational version;
            // FileVersion is the fallback.
            return Temizle(bilgi.ProductVersion) ?? Temizle(bilgi.FileVersion);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Tek adresi ayrıştırır; yalnız <c>http(s)</c>. Şeması
    /// olmayan ya da başka biçim <c>null</c>.</summary>
    public static Uri? Adres(string? ham)
    {
        if (string.IsNullOrWhiteSpace(ham)) return null;
        var aday = ham.Trim().Trim('"', '\'', ';', ',');
        if (aday.Length == 0) return null;

        var ser = aday.IndexOf("://", StringComparison.Ordinal);
        // Also rejects a leading "://", where the scheme would be empty.
        if (ser <= 0) return null;
        var sema = aday[..ser];
        if (!sema.Equals("http", StringComparison.OrdinalIgnoreCase)
            && !sema.Equals("https", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var kalan = aday[(ser + 3)..];
        // Yetki kısmı ilk '/', '?' ya da '#' işaretinde biter; gerisi yol olarak korunur.
        var yetkiSonu = kalan.IndexOfAny(['/', '?', '#']);
        var yetki  = yetkiSonu < 0 ? kalan : kalan[..yetkiSonu];
        var yol    = yetkiSonu < 0 ? "" : kalan[yetkiSonu..];

        if (yetki.Length == 0) return null;
        string host;
        var port = "";
        // Son ':' port ayracıdır; köşeli parantezli IPv6 yetkide yalnız `]`
        // işaretinden sonra gelen ':' port sayılır.
        var sonIkiNokta = yetki.LastIndexOf(':');
        // For "[::1]:5000" the last colon follows "]" and is a port; for "[::1]" it sits inside
        // the brackets and is not.
        if (sonIkiNokta > 0 && yetki.IndexOf(']') < sonIkiNokta)
        {
            host = yetki[..sonIkiNokta];
            port = yetki[(sonIkiNokta + 1)..];
        }
        else
        {
            host = yetki;
        }

        if (Array.IndexOf(Jokerler, host) >= 0) host = "127.0.0.1"; // bkz. Jokerler

        if (host.Length == 0) return null;

        Uri sonuc;
        // The host is rebuilt by hand because Uri.TryCreate rejects wildcard hosts like "+" or
        // "*".
        if (!Uri.TryCreate(port.Length > 0
            ? $"{sema}://{host}:{port}{yol}"
            : sema + "://" + host + yol,
            UriKind.Absolute, out sonuc!))
        {
            return null;
        }

        return sonuc;
    }

    /// <summary>Adres listesindeki ilk geçerli <c>http(s)</c> adresi. Adresler
    /// satır sonu, noktalı virgül, virgül, boşluk ya da sekmeyle ayrılabilir.</summary>
    public static Uri? IlkAdres(string? icerik)
    {
        if (string.IsNullOrWhiteSpace(icerik)) return null;
        foreach (
            var p in icerik.Split(['\r', '\n', ';', ',', ' ', '\t'],
                StringSplitOptions.RemoveEmptyEntries))
        {
            if (Adres(p) is { } hazir) return hazir;
        }
        return null;
    }

    /// <summary><c>sc qc</c> çıktısındaki <c>--urls</c> değerinden ilk adresi
    /// çıkarır. Çıktı yoksa ya da değer bulunamazsa null.</summary>
    public static Uri? ScQcAdresi(string? scQcCiktisi)
    {
        if (string.IsNullOrWhiteSpace(scQcCiktisi)) return null;
        var eslesme = UrlsKalibi().Match(scQcCiktisi);
        return eslesme.Success ? IlkAdres(eslesme.Groups["a"].Value) : null;
    }

    /// <returns>Sağlık adresi: önce ayardaki açık adres, sonra dinleme adresi
    /// içeriği, sonra <c>sc qc</c> çıktısı; hiçbiri yoksa null.</returns>
    public static Uri? SaglikAdresi(UygulayiciAyarlari ayar, string? listenUrlIcerik, string? scQcCiktisi)
    {
        ArgumentNullException.ThrowIfNull(ayar);
        // An explicit setting wins even when the other sources disagree with it.
        if (Adres(ayar.SaglikAdresi) is { } acik) return SaglikUret(acik);
        if (IlkAdres(listenUrlIcerik) is { } listen) return SaglikUret(listen);
        if (ScQcAdresi(scQcCiktisi) is { } qc) return SaglikUret(qc);
        return null;
    }

    /// <summary>Yolu boş ya da yalnız <c>/</c> olan tabanı sağlık ucuna
    /// çevirir; başka bir yol taşıyan adres olduğu gibi kalır.</summary>
    public static Uri SaglikUret(Uri taban)
    {
        ArgumentNullException.ThrowIfNull(taban);
        return taban.AbsolutePath is "" or "/"
            ? new Uri(taban, SaglikYolu)
            : taban;
    }
}
