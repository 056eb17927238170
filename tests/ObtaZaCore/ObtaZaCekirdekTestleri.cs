/*
 * Tests the core licensing library with pure calls only: signed envelopes, the order in which
 * license facts are evaluated, offline request files, installation proofs, and the rules for keys,
 * versions, rollout buckets and device fingerprints. A fixed clock, Simdi, makes every date-based
 * result repeatable.
 */
using System.Security.Cryptography;
using System.Text;
using ObtaZa.Core.Api;
using ObtaZa.Core.Crypto;
using Xunit;

namespace BorcTakip.Tests.ObtaZaCore;

public class ObtaZaCekirdekTestleri
{
    /// <summary>
    /// A small record used as the signed payload; the serialized form shows camelCase names and the
    /// non-ASCII character kept as is.
    /// </summary>
    private sealed record Deneme(string Ad, int Sayi);

    private static readonly DateTimeOffset Simdi = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds license facts whose defaults evaluate to Valid, with a start 10 days before Simdi and
    /// an end 30 days after it; each optional argument changes one fact.
    /// </summary>
    private static LicenseFacts Olgular(string durum = "Active", DateTimeOffset? bitis = null, bool cihazBilinir = true,
        string cihazDurumu = "Active", int aktifCihaz = 1, string[]? istenen = null) =>
        new(durum, Simdi.AddDays(-10), bitis ?? Simdi.AddDays(30), 2, aktifCihaz, cihazBilinir, cihazDurumu, 5, 1, false,
            [new GrantModule("BORC", null)], istenen ?? ["borc"]);

    [Fact]
    public void Imzali_zarf_yalniz_bilinen_kid_ve_bozulmamis_yukle_okunur()
    {
        // Yalnız bu testte yaşayan geçici anahtar; bir lisans yükü imzalanmaz.
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var ozel = ec.ExportPkcs8PrivateKeyPem();
        var acik = ec.ExportSubjectPublicKeyInfoPem();
        using var baska = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Resolves k1 to the signing key's public half and k2 to an unrelated key, and returns
        // null for any other kid.
        Func<string, string?> anahtar = kid => kid == "k1" ? acik : kid == "k2" ? baska.ExportSubjectPublicKeyInfoPem() : null;

        var zarf = EnvelopeCrypto.Sign(new Deneme("ş", 7), "k1", ozel);
        Assert.Equal("""{"ad":"ş","sayi":7}""", zarf.Payload);
        Assert.Equal(new Deneme("ş", 7), EnvelopeCrypto.VerifyAndRead<Deneme>(zarf, anahtar));

        // A changed payload makes VerifyAndRead throw rather than return data.
        Assert.Throws<EnvelopeVerificationException>(() => EnvelopeCrypto.VerifyAndRead<Deneme>(zarf with { Payload = zarf.Payload.Replace('7', '8') }, anahtar));
        // An unknown kid, a key that does not match, and an unreadable signature all make Verify
        // return false instead of throwing.
        Assert.False(EnvelopeCrypto.Verify(zarf with { Kid = "yok" }, anahtar));
        Assert.False(EnvelopeCrypto.Verify(zarf with { Kid = "k2" }, anahtar));
        Assert.False(EnvelopeCrypto.Verify(zarf with { Sig = "bozuk" }, anahtar));
    }

    [Fact]
    public void Lisans_olgulari_sirayla_degerlendirilir()
    {
        Assert.Equal(LicenseState.Valid, LicenseEvaluator.Evaluate(Olgular(), Simdi));
        // An end date equal to now already counts as Expired.
        Assert.Equal(LicenseState.Expired, LicenseEvaluator.Evaluate(Olgular(bitis: Simdi), Simdi));
        // Revoked is returned even though this license has also expired, so revocation is checked
        // first.
        Assert.Equal(LicenseState.Revoked, LicenseEvaluator.Evaluate(Olgular("Revoked", bitis: Simdi.AddDays(-1)), Simdi));
        // A blocked device revokes a license that is otherwise active.
        Assert.Equal(LicenseState.Revoked, LicenseEvaluator.Evaluate(Olgular(cihazDurumu: "Blocked"), Simdi));
        Assert.Equal(LicenseState.DeviceLimit, LicenseEvaluator.Evaluate(Olgular(cihazBilinir: false, aktifCihaz: 2), Simdi));
        // One requested module that is not granted is enough to fail.
        Assert.Equal(LicenseState.ModuleNotLicensed, LicenseEvaluator.Evaluate(Olgular(istenen: ["borc", "rapor"]), Simdi));
        // A Draft status is reported as NotFound.
        Assert.Equal(LicenseState.NotFound, LicenseEvaluator.Evaluate(Olgular("Draft"), Simdi));
    }

    [Fact]
    public void Cevrimdisi_istek_dosyasi_ozetiyle_dogrulanir()
    {
        var ist = CevrimdisiIstek.Olustur("BORC", "1.2.0", "ERPL-AAAA-BBBB-CCCC-DDDD", "PC1", "Linux", "fp",
            new FingerprintParts("PC1", "cpu", "mac"), Simdi, "n1");
        // Serialising and parsing again must give back the same request, with no error.
        var bayt = CevrimdisiIstek.Baytlar(ist);
        Assert.Equal((ist, CevrimdisiIstekHatasi.Yok), CevrimdisiIstek.Ayristir(bayt));

        var metin = Encoding.UTF8.GetString(bayt);
        // Changing content in the text without updating its digest gives OzetTutmuyor.
        Assert.Equal(CevrimdisiIstekHatasi.OzetTutmuyor, CevrimdisiIstek.Ayristir(Encoding.UTF8.GetBytes(metin.Replace("PC1", "PC2"))).Hata);
        // A duplicated JSON key is rejected as Bozuk.
        Assert.Equal(CevrimdisiIstekHatasi.Bozuk, CevrimdisiIstek.Ayristir(Encoding.UTF8.GetBytes("{\"surum\":1,\"surum\":1}")).Hata);
        Assert.Equal(CevrimdisiIstekHatasi.Bos, CevrimdisiIstek.Ayristir([]).Hata);
        // One byte over EnBuyukBayt is rejected as CokBuyuk.
        Assert.Equal(CevrimdisiIstekHatasi.CokBuyuk, CevrimdisiIstek.Ayristir(new byte[CevrimdisiIstek.EnBuyukBayt + 1]).Hata);
    }

    [Fact]
    public void Kurulum_kaniti_imzalanan_istege_baglidir()
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var ist = new InstallationEnrollmentRequest(Guid.NewGuid(), "BORC", Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo()),
            "fp", "PC1", "1.0", DeviceSecret.Ts(Simdi), "n", "", new FingerprintParts("PC1", "c", "m"));
        // The signature is computed over the request while its Signature is still empty, then
        // attached with a `with` copy.
        var imzali = ist with { Signature = InstallationProof.Sign(ist, ec) };
        Assert.True(InstallationProof.Verify(imzali));
        // Changing any signed field, here the device name, breaks verification.
        Assert.False(InstallationProof.Verify(imzali with { DeviceName = "PC2" }));
        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        // Only P-256 keys are accepted; a P-384 key is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => InstallationProof.Sign(ist, p384));
    }

    [Fact]
    public void Anahtar_surum_kova_ve_parmak_izi_kurallari()
    {
        // Normalising trims, uppercases and turns the spaces between groups into dashes.
        Assert.True(LicenseKey.TryNormalize(" erpl abcd-efgh jkmn-pqrs ", out var n));
        Assert.Equal("ERPL-ABCD-EFGH-JKMN-PQRS", n);
        // The same shape ending in 0 is rejected.
        Assert.False(LicenseKey.TryNormalize("ERPL-ABCD-EFGH-JKMN-PQR0", out _));
        Assert.True(LicenseKey.TryNormalize(LicenseKey.Generate(), out _));

        // Parts are compared as numbers, not text, so 10 outranks 9.
        Assert.True(VersionSort.Compute("1.10.0") > VersionSort.Compute("1.9.9"));
        // A leading v and missing trailing zero parts give the same value.
        Assert.Equal(VersionSort.Compute("v1.2"), VersionSort.Compute("1.2.0.0"));
        Assert.False(VersionSort.TryCompute("1.2.3.4.5", out _));
        Assert.False(VersionSort.TryCompute("1.-2", out _));

        // Blank input goes to the last bucket; other inputs are trimmed first and stay in the
        // range 0 to KovaSayisi - 1.
        Assert.Equal(RolloutBucket.KovaSayisi - 1, RolloutBucket.Compute("  "));
        Assert.Equal(RolloutBucket.Compute("abc"), RolloutBucket.Compute(" abc "));
        Assert.InRange(RolloutBucket.Compute("abc"), 0, RolloutBucket.KovaSayisi - 1);

        var a = new FingerprintParts("PC1", "CPU", "MAC1");
        // With the same name, a different MAC plus a CPU that differs only in case still counts as
        // the same device; when the CPU truly differs as well, it does not.
        Assert.True(FingerprintMatch.IsSameDevice("x", a, "y", a with { Mac = "MAC2", Cpu = "cpu" }));
        Assert.False(FingerprintMatch.IsSameDevice("x", a, "y", a with { Mac = "MAC2", Cpu = "CPU2" }));
        Assert.Equal(a, FingerprintMatch.Deserialize(FingerprintMatch.Serialize(a)));
        // A fingerprint whose parts are all blank serialises to null.
        Assert.Null(FingerprintMatch.Serialize(new FingerprintParts(" ", "", "")));
    }
}
