/*
 * Holds the update client's settings, checks them, and keeps an in-memory set of revoked key ids
 * guarded by a lock. Hatalar gathers every problem as text, and Dogrula turns a non-empty result
 * into one exception, so setup code checks the settings once before using them. PublicKeyByKid
 * looks in the revoked set before the configured keys, so a kid passed to KidIptalEt stops
 * resolving to a PEM from then on. DurumSecenekleri passes the product code, file paths and key
 * list on to an ErpLicensingOptions for licensing-side readers.
 */
using System.Globalization;
using Erp.Licensing.Client;

namespace Erp.Update.Client;

public sealed class ErpUpdateOptions
{
    public const string Section = "ErpUpdate";

    /// <summary>Sağlık probunda beklenen ürün kimliği (boşsa <see cref="ProductCode"/>).</summary>
    public string? SaglikUrunKimligi { get; set; }

    /// <summary>
    /// Falls back to ProductCode when SaglikUrunKimligi is null or whitespace, and trims either
    /// one; for example SaglikUrunKimligi " " with ProductCode " ABC " gives "ABC".
    /// </summary>
    public string BeklenenUrunKimligi() =>
        string.IsNullOrWhiteSpace(SaglikUrunKimligi) ? ProductCode.Trim() : SaglikUrunKimligi.Trim();

    public string ServerUrl { get; set; } = "";
    public string ApiKey { get; set; } = "";
    /// <summary>Manifest'teki <c>urun_kodu</c> ile eşleşmesi beklenen ürün kodu.</summary>
    public string ProductCode { get; set; } = "";
    public IList<ObtaZaPublicKey> PublicKeys { get; set; } = new List<ObtaZaPublicKey>();

    /// <summary>Önbelleğin cihaz kimliğini okuyabilmek için; genelde Licensing'inkiyle aynı dosya.</summary>
    public string? CacheFile { get; set; }

    /// <summary>İptalli / süresi dolmuş <c>kid</c> listesi — Licensing'inkiyle aynı dosya.</summary>
    public string? RevokedFile { get; set; }

    /// <summary>Sürüm gerilemesine izin ver (varsayılan false).</summary>
    public bool AllowDowngrade { get; set; }

    /// <summary>Giden HTTP çağrılarının zaman aşımı (sn). Varsayılan 15.</summary>
    public int TimeoutSec { get; set; } = 15;

    /// <summary>Giden HTTP/HTTPS cağrılarının geçeceği kurumsal proxy.</summary>
    public VekilAyari Vekil { get; set; } = new();

    /// <summary>
    /// Collects all problems instead of stopping at the first, so one message can list them; an
    /// empty list means the settings passed every check.
    /// </summary>
    public IReadOnlyList<string> Hatalar()
    {
        var hatalar = new List<string>();
        if (string.IsNullOrWhiteSpace(ServerUrl))
            hatalar.Add("ErpUpdate:ServerUrl boş.");
        else if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out var taban) || (taban.Scheme != Uri.UriSchemeHttps && taban.Scheme != Uri.UriSchemeHttp))
            hatalar.Add("ErpUpdate:ServerUrl geçerli bir http/https adresi değil: " + ServerUrl);

        if (string.IsNullOrWhiteSpace(ApiKey)) hatalar.Add("ErpUpdate:ApiKey boş.");
        if (string.IsNullOrWhiteSpace(ProductCode)) hatalar.Add("ErpUpdate:ProductCode boş.");
        // An empty list is reported once, and then the loop reports each blank Kid or Pem by its
        // index.
        if (PublicKeys.Count == 0) hatalar.Add(
            "ErpUpdate:PublicKeys boş — imza doğrulanamaz.");
        for (var i = 0; i < PublicKeys.Count; i++)
        {
            if (string.IsNullOrWhiteSpace(PublicKeys[i].Kid)) hatalar.Add($"{Section}:PublicKeys[{i}].Kid boş.");
            if (string.IsNullOrWhiteSpace(PublicKeys[i].Pem)) hatalar.Add($"{Section}:PublicKeys[{i}].Pem boş.");
        }

        // The range is inclusive: 1 and 300 pass, while 0 or 301 is reported.
        if (TimeoutSec is < 1 or > 300) hatalar.Add("ErpUpdate:TimeoutSec 1–300 aralığında olmalı.");
        // Vekil can be null after binding, and null adds no errors; each proxy error gets the
        // ErpUpdate: prefix.
        foreach (var h in Vekil?.Hatalar() ?? Array.Empty<string>()) hatalar.Add($"ErpUpdate:{h}");

        return hatalar;
    }

    /// <summary>
    /// The exception message joins every error with a single space.
    /// </summary>
    public void Dogrula()
    {
        var hatalar = Hatalar();
        if (hatalar.Count > 0)
            throw new LicenseConfigurationException("Güncelleme yapılandırması eksik: " + string.Join(" ", hatalar));
    }

    /// <summary>Sunucu adresinden mutlak taban URL üretilir; sondaki '/' normalleştirilir.</summary>
    public Uri TabanAdres() =>
        new(ServerUrl.TrimEnd('/') + "/", UriKind.Absolute);

    /// <summary>
    /// The revoked check runs first, so a revoked kid returns null even when a key with that kid is
    /// configured; matching is ordinal and case-sensitive, and with duplicate kids the first entry
    /// wins.
    /// </summary>
    public string? PublicKeyByKid(string kid)
    {
        if (KidIptalliMi(kid))
            return null;
        foreach (var k in PublicKeys)
            if (string.Equals(k.Kid, kid, StringComparison.Ordinal)) return k.Pem;
        return null;
    }

    /// <summary>Tohumlanmış iptalli/süresi dolmuş anahtar kimlikleri.</summary>
    public IReadOnlyList<string> IptalliKidler()
    {
        // Returns a copied array, so callers can enumerate it without holding the lock while other
        // threads add kids.
        lock (_iptalKilidi)
            return _iptalliKidler.ToArray();
    }

    /// <summary>İptalli/süresi dolmuş <c>kid</c>'leri dışarıdan tohumlar. <see langword="true"/>, listede en az bir yenisi eklendiyse.</summary>
    public bool KidIptalEt(IEnumerable<string> kids)
    {
        // Null or whitespace entries are skipped, and HashSet.Add returns false for a kid already
        // present, so the result is true only when at least one new kid went in.
        ArgumentNullException.ThrowIfNull(kids);
        var degisti = false;
        lock (_iptalKilidi)
        {
            foreach (var ad in kids)
                if (!string.IsNullOrWhiteSpace(ad)) degisti |= _iptalliKidler.Add(ad);
        }
        return degisti;
    }

    /// <summary>Verilen <c>kid</c> iptalli/süresi dolmuş mu.</summary>
    public bool KidIptalliMi(string kid)
    {
        // Null or empty returns false without taking the lock; a whitespace-only kid is also
        // false, because KidIptalEt never stores one.
        if (string.IsNullOrEmpty(kid)) return false;
        lock (_iptalKilidi)
            return _iptalliKidler.Contains(kid);
    }

    /// <summary>
    /// HashSet is not thread-safe, so every read and write of _iptalliKidler goes through this
    /// lock.
    /// </summary>
    private readonly object _iptalKilidi = new();
    /// <summary>
    /// Ordinal comparison keeps "abc" and "ABC" as two distinct kids.
    /// </summary>
    private readonly HashSet<string> _iptalliKidler = new(StringComparer.Ordinal);

    internal ErpLicensingOptions DurumSecenekleri() => new()
    {
        ProductCode = ProductCode,
        CacheFile = CacheFile,
        RevokedFile = RevokedFile,
        PublicKeys = PublicKeys
    };

    /// <summary>
    /// Invariant culture keeps the digits and minus sign the same whatever the current culture is.
    /// </summary>
    internal static string Sayi(int n) => n.ToString(CultureInfo.InvariantCulture);
}
