using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ObtaZa.Core.Crypto;

namespace ObtaZa.Core.Api;

/// <summary>
/// Çevrimdışı lisans isteği dosyasının biçimi.
///
/// İstemci makinesi bu isteği dosya olarak üretir ve yayıncıya iletir.
/// İçerik kanonik sırayla serileştirilir; <c>Ozet</c> alanı, Ozet='' iken
/// yapının kanonik baytları üzerinden hesaplanan SHA-256 özetidir.
/// </summary>
public sealed record CevrimdisiIstek(
    int Surum,
    string Urun,
    string UrunSurum,
    string LisansAnahtari,
    string Makine,
    string IsletimSistemi,
    string ParmakIzi,
    FingerprintParts Parcalar,
    DateTimeOffset Olusturma,
    string Nonce,
    string Ozet)
{
    /// <summary>Desteklenen biçim sürümü.</summary>
    public const int GecerliSurum = 1;

    /// <summary>Kabul edilen en büyük dosya boyutu (DoS'a karşı üst sınır).</summary>
    public const int EnBuyukBayt = 64 * 1024;

    /// <summary>İstek dosyasının uzantısı.</summary>
    public const string Uzanti = ".lisans-istek";

    /// <summary>
    /// İstek yapı kurucusu. Önce Ozet='' ile yapıyı kurar,
    /// sonra <c>Ozetle</c> ile özeti hesaplayıp yerleştirir.
    /// </summary>
    public static CevrimdisiIstek Olustur(
        string urun,
        string urunSurum,
        string lisansAnahtari,
        string makine,
        string isletimSistemi,
        string parmakIzi,
        FingerprintParts parcalar,
        DateTimeOffset olusturma,
        string nonce)
    {
        // The digest must be computed over the record with Ozet empty, so the record is built
        // first with "" and only then filled in; Ozetle blanks Ozet again, so the result does not
        // depend on what was there.
        var ist = new CevrimdisiIstek(
            Surum: GecerliSurum,
            Urun: urun,
            UrunSurum: urunSurum,
            LisansAnahtari: lisansAnahtari,
            Makine: makine,
            IsletimSistemi: isletimSistemi,
            ParmakIzi: parmakIzi,
            Parcalar: parcalar,
            Olusturma: olusturma,
            Nonce: nonce,
            Ozet: "");
        // The with-expression copies every other field, so the stored digest still matches the
        // fields it was computed from.
        return ist with { Ozet = Ozetle(ist) };
    }

    /// <summary>
    /// SHA256(canonical(Ozet='' ile yapı)), "sha256:" önekiyle küçük harf hex.
    /// </summary>
    public static string Ozetle(CevrimdisiIstek istek)
    {
        ArgumentNullException.ThrowIfNull(istek);
        // Blanking Ozet before serialising lets a parsed request be checked by hashing it again:
        // the stored digest cannot cover itself.
        var govde = Canonical.Bytes(Canonical.Serialize(istek with { Ozet = "" }));
        // The result is always "sha256:" plus 64 lowercase hex characters, so comparison against
        // the stored value is an exact string match.
        return "sha256:" + Convert.ToHexStringLower(SHA256.HashData(govde));
    }

    /// <summary>
    /// İsteğin dosyaya yazılacak kanonik JSON baytları.
    /// </summary>
    public static byte[] Baytlar(CevrimdisiIstek istek) =>
        Canonical.Bytes(Canonical.Serialize(istek));

    /// <summary>
    /// Dosyadan okunan baytları ayrıştırır. Başarısız olunca
    /// SEBEBINI döner — yayıncı neden hatalı dosya geldiğini bilsin.
    ///
    /// Açıkça denetlenen sıra:
    /// 1. boş bayt → Bos
    /// 2. &gt; 65536 bayt → CokBuyuk (DoS)
    /// 3. UTF-8 hatalı → Bozuk
    /// 4. JSON bozuk → Bozuk
    /// 5. Surum ≠ 1 → SurumDesteklenmiyor
    /// 6. Zorunlu alan eksik → EksikAlan
    /// 7. Kanonik Ozet tutmuyor → OzetTutmuyor
    /// </summary>
    public static (CevrimdisiIstek? Istek, CevrimdisiIstekHatasi Hata) Ayristir(byte[]? baytlar)
    {
        if (baytlar is null || baytlar.Length == 0)
        {
            return (null, CevrimdisiIstekHatasi.Bos);
        }
        // The size is checked before any decoding, so an oversized file costs no parsing; exactly
        // 65536 bytes is still accepted.
        if (baytlar.Length > EnBuyukBayt)
        {
            return (null, CevrimdisiIstekHatasi.CokBuyuk);
        }
        CevrimdisiIstek? ist;
        try
        {
            // Any exception other than the three filtered types propagates to the caller instead
            // of becoming Bozuk.
            ist = Canonical.Deserialize<CevrimdisiIstek>(Encoding.UTF8.GetString(baytlar));
        }
        catch (Exception ex) when (
            ex is JsonException
            or CanonicalJsonException
            or DecoderFallbackException)
        {
            return (null, CevrimdisiIstekHatasi.Bozuk);
        }
        // A literal JSON null deserialises to null without throwing, so it is reported as Bozuk
        // here.
        if (ist is null)
        {
            return (null, CevrimdisiIstekHatasi.Bozuk);
        }
        if (ist.Surum != GecerliSurum)
        {
            return (null, CevrimdisiIstekHatasi.SurumDesteklenmiyor);
        }
        // Only these four fields are required; UrunSurum, LisansAnahtari, IsletimSistemi and
        // Parcalar may be empty without rejection.
        if (string.IsNullOrWhiteSpace(ist.Urun)
            || string.IsNullOrWhiteSpace(ist.Makine)
            || string.IsNullOrWhiteSpace(ist.ParmakIzi)
            || string.IsNullOrWhiteSpace(ist.Nonce))
        {
            return (null, CevrimdisiIstekHatasi.EksikAlan);
        }
        // This runs last, so a file with a wrong version or missing fields reports that reason
        // instead of a digest mismatch.
        if (ist.Ozet != Ozetle(ist))
        {
            return (null, CevrimdisiIstekHatasi.OzetTutmuyor);
        }
        return (ist, CevrimdisiIstekHatasi.Yok);
    }
}
