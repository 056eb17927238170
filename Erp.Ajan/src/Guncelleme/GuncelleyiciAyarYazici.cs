/*
 * Keeps the updater's API key in its JSON settings file in step with the key sources. YazAsync
 * runs one write at a time and remembers the outcome. YazIcAsync requires an existing folder, a
 * parseable file and an acceptable folder ACL before it compares the resolved key with the file. A
 * marker field tells keys written here from keys typed into the file by hand, and hand-typed keys
 * are never overwritten or removed. DurumAsync reports the same resolution without starting an
 * enrollment, and the manual-key methods change the secret and then rerun YazAsync.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Erp.Ajan.Ayarlar;
using Erp.Ajan.Lisans;
using Erp.Licensing.Client;
using Microsoft.Extensions.Logging;

namespace Erp.Ajan.Guncelleme;

/// <summary>
/// Güncelleyicinin ayar dosyasına (<c>{GuncelleyiciKlasoruYolu}\ayarlar.json</c>, <c>ErpUpdate</c> bölümü)
/// güncelleme anahtarını yazar. Anahtarın kaynağı sırayla: ekrandan elle girilen (<c>Guncelleyici.ElleAnahtar</c> sırrı),
/// ürünün verdiği, otomatik kaydın verdiği; dosyada elle yazılmış anahtar varsa ona dokunulmaz.
/// </summary>
public sealed class GuncelleyiciAyarYazici(AjanSecenekleri s, AjanAyarlari ayarlar,
    IAjanKurulumKaydi? kayit = null, IGuncelleyiciElleAnahtar? urunAnahtari = null, IGuncelleyiciEkAlanlar? ekAlanlar = null,
    ErpLicensingOptions? lisans = null, ILogger<GuncelleyiciAyarYazici>? log = null)
{
    public const string ElleAnahtarAyari = "Guncelleyici.ElleAnahtar";
    public const string AyarDosyasi = "ayarlar.json";
    /// <summary>Anahtarı bu yazıcının koyduğunu gösteren alan (ErpUpdate bölümünde).</summary>
    private const string KaynakAlani = "AnahtarKaynagi";

    /// <summary>
    /// Only one write runs at a time; _son holds the last outcome and stays Denenmedi until the
    /// first YazAsync.
    /// </summary>
    private readonly SemaphoreSlim _tek = new(1, 1);
    private GuncelleyiciYazmaSonucu _son = GuncelleyiciYazmaSonucu.Denenmedi;

    private string Klasor => s.GuncelleyiciKlasoruYolu();
    private string Dosya => Path.Combine(Klasor, AyarDosyasi);

    /// <summary>Anahtarı (gerekirse) yazar ya da kaldırır; sonucu <see cref="DurumAsync"/> da gösterir.</summary>
    public async Task<GuncelleyiciYazmaSonucu> YazAsync(CancellationToken ct = default)
    {
        await _tek.WaitAsync(ct);
        // Assigning inside the return stores the outcome that DurumAsync later reports.
        try { return _son = await YazIcAsync(ct); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            log?.LogWarning(e, "Güncelleyici ayarı yazılamadı");
            return _son = GuncelleyiciYazmaSonucu.Hata;
        }
        finally { _tek.Release(); }
    }

    private async Task<GuncelleyiciYazmaSonucu> YazIcAsync(CancellationToken ct)
    {
        if (!Directory.Exists(Klasor)) return GuncelleyiciYazmaSonucu.KuruluDegil;
        // A missing file, invalid JSON or a non-object root all give EksikYapilandirma; this class
        // never creates the file.
        if (await OkuAsync(ct) is not { } kok) return GuncelleyiciYazmaSonucu.EksikYapilandirma;
        // Anahtar bir sırdır: klasör yalnız sistem/yöneticilere açık değilse yazılmaz.
        if (GuncelleyiciAcl.Sorun(Klasor) is { } sorun)
        {
            log?.LogWarning("Güncelleyici klasörü güvenli değil: {Sorun}", sorun);
            return GuncelleyiciYazmaSonucu.AclGuvensiz;
        }

        // If ErpUpdate is missing or is not an object, it is replaced by an empty object attached
        // to the root.
        var eu = kok["ErpUpdate"] as JsonObject ?? new JsonObject();
        kok["ErpUpdate"] = eu;
        // Passing true can start an enrollment call through kayit.
        var (kaynak, anahtar) = await AnahtarAsync(otomatikDene: true, ct);
        var dosyadaki = (string?)eu["ApiKey"];
        // The marker's presence is what marks the key as written by this class.
        var bizim = eu[KaynakAlani] is not null;
        if (anahtar is null)
        {
            // Elle dosyaya yazılmış anahtara dokunulmaz; bizim yazdığımız, kaynağı kalkınca silinir.
            if (string.IsNullOrEmpty(dosyadaki)) return GuncelleyiciYazmaSonucu.AnahtarYok;
            // A key in the file without the marker counts as hand-typed and is left untouched.
            if (!bizim) return GuncelleyiciYazmaSonucu.ZatenGuncel;
            eu.Remove("ApiKey"); eu.Remove(KaynakAlani);
            await YazDosyaAsync(kok, ct);
            return GuncelleyiciYazmaSonucu.AnahtarKaldirildi;
        }

        // The file is rewritten when either the key or its recorded source differs, so a source
        // change alone also triggers a write.
        if (dosyadaki == anahtar && (string?)eu[KaynakAlani] == kaynak.ToString()) return GuncelleyiciYazmaSonucu.ZatenGuncel;
        eu["ApiKey"] = anahtar;
        eu[KaynakAlani] = kaynak.ToString();
        // ProductCode is filled only when blank, so an existing value is kept.
        if (string.IsNullOrWhiteSpace((string?)eu["ProductCode"])) eu["ProductCode"] = s.UrunKodu;
        if (s.GuncelleyiciLisansYollari && lisans is not null)
        {
            if (!string.IsNullOrWhiteSpace(lisans.CacheFile)) eu["CacheFile"] = lisans.CacheFile;
            if (!string.IsNullOrWhiteSpace(lisans.RevokedFile)) eu["RevokedFile"] = lisans.RevokedFile;
        }
        if (ekAlanlar is not null)
            foreach (var (ad, deger) in ekAlanlar.Alanlar()) kok[ad] = deger?.DeepClone();
        await YazDosyaAsync(kok, ct);
        log?.LogInformation("Güncelleyici anahtarı yazıldı ({Kaynak}).", kaynak);
        return GuncelleyiciYazmaSonucu.Yazildi;
    }

    /// <summary>Kurulum, ACL, anahtar kaynağı, otomatik kayıt ve son yazma sonucu.</summary>
    public async Task<GuncelleyiciAnahtarDurumu> DurumAsync(CancellationToken ct = default)
    {
        var kurulu = Directory.Exists(Klasor);
        var elle = (await ayarlar.SirAsync(ElleAnahtarAyari, ct)).Kayitli;
        var (kaynak, _) = await AnahtarAsync(otomatikDene: false, ct);
        // When no source yields a key but the file holds an unmarked key, that key is reported as
        // hand-typed in the file.
        if (kaynak == GuncellemeAnahtarKaynagi.Yok && await OkuAsync(ct) is { } kok
            && kok["ErpUpdate"] is JsonObject eu && !string.IsNullOrEmpty((string?)eu["ApiKey"]) && eu[KaynakAlani] is null)
            kaynak = GuncellemeAnahtarKaynagi.ElleAyarDosyasi;
        // The ACL is checked only when the folder exists; otherwise it is reported as not
        // acceptable.
        return new GuncelleyiciAnahtarDurumu(kurulu, kurulu && GuncelleyiciAcl.Sorun(Klasor) is null, kaynak,
            kayit?.Son?.Durum ?? OtomatikKayitDurumu.Kapali, elle, _son);
    }

    /// <summary>Ekrandan girilen anahtarı sır olarak saklar ve dosyaya yazar.</summary>
    public async Task<GuncelleyiciYazmaSonucu> ElleAnahtarKaydetAsync(string anahtar, CancellationToken ct = default)
    {
        // A blank key leaves the stored secret unchanged.
        if (string.IsNullOrWhiteSpace(anahtar)) return GuncelleyiciYazmaSonucu.AnahtarYok;
        await ayarlar.SirYazAsync(ElleAnahtarAyari, anahtar.Trim(), ct);
        return await YazAsync(ct);
    }

    /// <summary>Ekrandan girilen anahtarı siler; dosyaya varsa sıradaki kaynağın anahtarı yazılır, yoksa anahtar kaldırılır.</summary>
    public async Task<GuncelleyiciYazmaSonucu> ElleAnahtarKaldirAsync(CancellationToken ct = default)
    {
        // After deletion, YazAsync falls back to the next source, or removes a key it wrote
        // earlier.
        await ayarlar.SirSilAsync(ElleAnahtarAyari, ct);
        return await YazAsync(ct);
    }

    private async Task<(GuncellemeAnahtarKaynagi, string?)> AnahtarAsync(bool otomatikDene, CancellationToken ct)
    {
        var elle = await ayarlar.SirAsync(ElleAnahtarAyari, ct);
        if (elle.Deger is { Length: > 0 } e) return (GuncellemeAnahtarKaynagi.ElleEkran, e);
        if (urunAnahtari is not null && await urunAnahtari.AnahtarAsync(ct) is { Length: > 0 } u)
            return (GuncellemeAnahtarKaynagi.ElleUrun, u.Trim());
        if (kayit is null) return (GuncellemeAnahtarKaynagi.Yok, null);
        var son = kayit.Son;
        // Enrollment is attempted when no previous attempt exists or its state is not Hazir,
        // Kapali or Iptal; status queries skip it.
        if (otomatikDene && son?.Durum is not (OtomatikKayitDurumu.Hazir or OtomatikKayitDurumu.Kapali or OtomatikKayitDurumu.Iptal))
            son = await kayit.KayitOlAsync(ct);
        return son is { AnahtarVar: true } ? (GuncellemeAnahtarKaynagi.OtomatikKayit, son.Deger) : (GuncellemeAnahtarKaynagi.Yok, null);
    }

    private async Task<JsonObject?> OkuAsync(CancellationToken ct)
    {
        if (!File.Exists(Dosya)) return null;
        // Parse failures and non-object roots give null, but I/O errors are not caught here.
        try { return JsonNode.Parse(await File.ReadAllTextAsync(Dosya, ct)) as JsonObject; }
        catch (JsonException) { return null; }
    }

    private async Task YazDosyaAsync(JsonObject kok, CancellationToken ct)
    {
        // Önce geçici dosyaya yazılır, sonra yerine taşınır: güncelleyici yarım dosya görmez.
        var gecici = Dosya + ".tmp";
        // The temporary file sits next to the target, so the move stays in the same folder.
        await File.WriteAllTextAsync(gecici, kok.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), ct);
        File.Move(gecici, Dosya, overwrite: true);
    }
}
