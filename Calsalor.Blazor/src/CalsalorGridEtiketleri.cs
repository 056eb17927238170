using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Localization;

namespace Calsalor.Blazor;

/// <summary>
/// <see cref="CalsalorGrid{TItem}"/> araç çubuğunda / başlık üzerinde gösterilen
/// çeviri-benzeri metinler için <em>opsiyonel</em> resource-key tabanlı
/// localization köprüsü.
/// </summary>
/// <remarks>
/// Kütüphane kendi resource dosyasını taşımaz; resource key'ler uygulama
/// tarafından tanımlanır ve değerler uygulamanın
/// <see cref="IStringLocalizer"/>'ından okunur. Uygulama keyleri kaydetmezse
/// (veya bazı key'ler eksikse) <see cref="Varsayilan"/>'taki kodda sabit
/// Türkçe metinler olduğu gibi gösterilir — yani entegrasyon tamamen
/// opsiyoneldir ve mevcut davranışı bozmaz.
/// </remarks>
public sealed record CalsalorGridEtiketleri
{
    /// <summary>Tüm kolonlarda serbest metin arama kutusunun placeholder'ı.</summary>
    public string AraIpucu { get; init; } = "Ara...";

    /// <summary>Araç çubuğu: "Grupla" etiketi.</summary>
    public string Grupla { get; init; } = "Grupla";

    /// <summary>Araç çubuğu: "Kolonlar" etiketi.</summary>
    public string Kolonlar { get; init; } = "Kolonlar";

    /// <summary>Gruplama alanının başlığı.</summary>
    public string Gruplama { get; init; } = "Gruplama";

    /// <summary>Gruplama alanı boşken görünen ipucu.</summary>
    public string GruplamaIpucu { get; init; } = "↳ kolon başlığını buraya sürükleyin (çok seviye)";

    /// <summary>Bir grup çipinin (chip) hover başlık ipucu.</summary>
    public string GrupCipBaslik { get; init; } = "Sürükleyerek sırasını değiştir";

    /// <summary>Tüm grupları genişlet butonu.</summary>
    public string Genislet { get; init; } = "Tümünü Genişlet";

    /// <summary>Tüm grupları daralt butonu.</summary>
    public string Daralt { get; init; } = "Tümünü Daralt";

    /// <summary>Excel dropdown: yalnızca görüntülenen düz liste.</summary>
    public string ExcelDuz { get; init; } = "Sadece Veri (düz)";

    /// <summary>Excel dropdown: gruplu + toplamlı format.</summary>
    public string ExcelGrup { get; init; } = "Formatlı (gruplu + toplam)";

    /// <summary>Tarayıcı yazdır dropdown'u.</summary>
    public string Yazdir { get; init; } = "PDF / Yazdır";

    /// <summary>&lt;n&gt; kayıt — sayı + bu kelime.</summary>
    public string Kayit { get; init; } = "kayıt";

    /// <summary>Filtrele butonu.</summary>
    public string Filtre { get; init; } = "Ara";

    /// <summary>Footer'daki genel toplam satırının etiketi.</summary>
    public string GenelToplam { get; init; } = "GENEL TOPLAM";

    /// <summary>Set-filtre listesindeki "Tümü" butonu.</summary>
    public string Tumu { get; init; } = "Tümü";

    /// <summary>Null/boş değerlerin set-filtre listesindeki etiketi.</summary>
    public string Bos { get; init; } = "(boş)";

    /// <summary>Set-filtre dropdown'unun kendi "Filtrele" butonu.</summary>
    public string SetFiltre { get; init; } = "Filtrele";

    /// <summary>Tarih aralığı Başlangıç input'u.</summary>
    public string TarihBas { get; init; } = "Başlangıç";

    /// <summary>Tarih aralığı Bitiş input'u.</summary>
    public string TarihBit { get; init; } = "Bitiş";

    /// <summary>Tarih aralığı filtresinin etiketi.</summary>
    public string TarihFiltre { get; init; } = "Tarih";

    /// <summary>Tarih aralığı dropdown'undaki filtreyi temizle butonu.</summary>
    public string TarihTemizle { get; init; } = "Temizle";

    /// <summary>Görünüm (layout profil) kaydetme butonu başlığı.</summary>
    public string Gorunum { get; init; } = "Görünüm";

    /// <summary>Görünüm dropdown'u: mevcut görünümün üzerine yaz.</summary>
    public string GorunumKaydet { get; init; } = "Kaydet";

    /// <summary>Görünüm dropdown'u: farklı ad ile kaydet.</summary>
    public string GorunumFarkliKaydet { get; init; } = "Farklı kaydet…";

    /// <summary>Farklı kaydet popup'ının ad alanı placeholder'ı.</summary>
    public string GorunumAdi { get; init; } = "Görünüm adı";

    /// <summary>Görünüm dropdown'u: fabrika varsayılanı.</summary>
    public string GorunumSifirla { get; init; } = "Varsayılan görünüme dön";

    /// <summary>Görünüm dropdown'u: varsayılan olarak işaretle.</summary>
    public string GorunumVarsayilan { get; init; } = "Açılışta bu görünüm";

    /// <summary>Görünüm dropdown'u: açılış görünümünü kaldır.</summary>
    public string GorunumVarsayilanKaldir { get; init; } = "Açılış görünümünü kaldır";

    /// <summary>Görünüm dropdown'u: yeniden adlandır.</summary>
    public string GorunumYenidenAdlandir { get; init; } = "Yeniden adlandır";

    /// <summary>Görünüm dropdown'u: sil.</summary>
    public string GorunumSil { get; init; } = "Sil";

    /// <summary>Görünüm silme onay mesajı. "{0}" = görünüm adı.</summary>
    public string GorunumSilOnay { get; init; } = "«{0}» görünümü silinsin mi?";

    /// <summary>Boş kayıtlı-görünüm listesi mesajı.</summary>
    public string GorunumYok { get; init; } = "Kayıtlı görünüm yok";

    /// <summary>Görünüm kaydet/yükle başarısız olduğunda inline hata mesajı.</summary>
    public string GorunumHata { get; init; } = "Görünüm işlemi tamamlanamadı";

    /// <summary>Farklı kaydet popup'ında aynı adda görünüm zaten varken gösterilen hata.</summary>
    public string GorunumAdCakisma { get; init; } = "Bu adla bir görünüm zaten var";

    /// <summary>Sunucu aramasının tüm tarihleri kapsadığını bildiren mesaj.
    /// "{0}" = aranan metin, "{1}" = bulunan kayıt sayısı.</summary>
    public string SunucuAramaBilgi { get; init; } = "«{0}» için tüm tarihlerde {1} kayıt bulundu.";

    /// <summary>Sunucu arama kutusundaki temizleme butonunun başlık (tooltip) metni.</summary>
    public string AramaTemizle { get; init; } = "Aramayı temizle";

    /// <summary>Tüm varsayılan Türkçe değerlerle oluşturulmuş paylaşılan
    /// instance — mevcut hardcoded davranışın birebir aynısı.</summary>
    public static CalsalorGridEtiketleri Varsayilan { get; } = new();

    /// <summary>
    /// Each row ties one resource key to a getter and a copy-with setter for the same property. A
    /// new text property needs a row here too, or it can never be overridden and its key is missing
    /// from Anahtarlar. The key string is the contract with the application's resource files, so
    /// renaming a key breaks existing translations without any compile error. The property name can
    /// change freely as long as the key stays. Keys must be unique; with a duplicate, Deger returns
    /// only the first match, while Coz applies both rows in order, so the later value wins.
    /// </summary>
    private static readonly (string ResourceKey, Func<CalsalorGridEtiketleri, string>
        Get, Func<CalsalorGridEtiketleri, string, CalsalorGridEtiketleri> With)[] Eslem
        = new (string, Func<CalsalorGridEtiketleri, string>, Func<CalsalorGridEtiketleri, string, CalsalorGridEtiketleri>)[]
    {
        ("Grid_AraIpucu",               e => e.AraIpucu,               (e, v) => e with { AraIpucu = v }),
        ("Grid_Grupla",                 e => e.Grupla,                  (e, v) => e with { Grupla = v }),
        ("Grid_Kolonlar",               e => e.Kolonlar,                (e, v) => e with { Kolonlar = v }),
        ("Grid_Gruplama",               e => e.Gruplama,                (e, v) => e with { Gruplama = v }),
        ("Grid_GruplamaIpucu",          e => e.GruplamaIpucu,           (e, v) => e with { GruplamaIpucu = v }),
        ("Grid_GrupCipBaslik",          e => e.GrupCipBaslik,           (e, v) => e with { GrupCipBaslik = v }),
        ("Grid_Genislet",               e => e.Genislet,                (e, v) => e with { Genislet = v }),
        ("Grid_Daralt",                 e => e.Daralt,                  (e, v) => e with { Daralt = v }),
        ("Grid_ExcelDuz",               e => e.ExcelDuz,                (e, v) => e with { ExcelDuz = v }),
        ("Grid_ExcelGrup",              e => e.ExcelGrup,               (e, v) => e with { ExcelGrup = v }),
        ("Grid_Yazdir",                 e => e.Yazdir,                  (e, v) => e with { Yazdir = v }),
        ("Grid_Kayit",                  e => e.Kayit,                   (e, v) => e with { Kayit = v }),
        ("Grid_Filtre",                 e => e.Filtre,                  (e, v) => e with { Filtre = v }),
        ("Grid_GenelToplam",            e => e.GenelToplam,             (e, v) => e with { GenelToplam = v }),
        ("Grid_Tumu",                   e => e.Tumu,                    (e, v) => e with { Tumu = v }),
        ("Grid_Bos",                    e => e.Bos,                     (e, v) => e with { Bos = v }),
        ("Grid_SetFiltre",              e => e.SetFiltre,               (e, v) => e with { SetFiltre = v }),
        ("Grid_TarihBas",               e => e.TarihBas,                (e, v) => e with { TarihBas = v }),
        ("Grid_TarihBit",               e => e.TarihBit,                (e, v) => e with { TarihBit = v }),
        ("Grid_TarihFiltre",            e => e.TarihFiltre,             (e, v) => e with { TarihFiltre = v }),
        ("Grid_TarihTemizle",           e => e.TarihTemizle,            (e, v) => e with { TarihTemizle = v }),
        ("Grid_Gorunum",                e => e.Gorunum,                 (e, v) => e with { Gorunum = v }),
        ("Grid_GorunumKaydet",          e => e.GorunumKaydet,           (e, v) => e with { GorunumKaydet = v }),
        ("Grid_GorunumFarkliKaydet",    e => e.GorunumFarkliKaydet,     (e, v) => e with { GorunumFarkliKaydet = v }),
        ("Grid_GorunumAdi",             e => e.GorunumAdi,              (e, v) => e with { GorunumAdi = v }),
        ("Grid_GorunumSifirla",         e => e.GorunumSifirla,          (e, v) => e with { GorunumSifirla = v }),
        ("Grid_GorunumVarsayilan",      e => e.GorunumVarsayilan,       (e, v) => e with { GorunumVarsayilan = v }),
        ("Grid_GorunumVarsayilanKaldir",e => e.GorunumVarsayilanKaldir, (e, v) => e with { GorunumVarsayilanKaldir = v }),
        ("Grid_GorunumYenidenAdlandir", e => e.GorunumYenidenAdlandir,  (e, v) => e with { GorunumYenidenAdlandir = v }),
        ("Grid_GorunumSil",             e => e.GorunumSil,              (e, v) => e with { GorunumSil = v }),
        ("Grid_GorunumSilOnay",         e => e.GorunumSilOnay,          (e, v) => e with { GorunumSilOnay = v }),
        ("Grid_GorunumYok",             e => e.GorunumYok,              (e, v) => e with { GorunumYok = v }),
        ("Grid_GorunumHata",            e => e.GorunumHata,             (e, v) => e with { GorunumHata = v }),
        ("Grid_GorunumAdCakisma",       e => e.GorunumAdCakisma,        (e, v) => e with { GorunumAdCakisma = v }),
        ("Grid_SunucuAramaBilgi",       e => e.SunucuAramaBilgi,        (e, v) => e with { SunucuAramaBilgi = v }),
        ("Grid_AramaTemizle",           e => e.AramaTemizle,            (e, v) => e with { AramaTemizle = v }),
    };

    /// <summary>Opsiyonel localizer key'leri — uygulama bunlara karşılık kendi
    /// resource dosyasında değer tanımlayabilir.</summary>
    public static IReadOnlyList<string> Anahtarlar { get; } = Eslem.Select(x => x.ResourceKey).ToArray();

    /// <summary>Verilen resource key'e karşılık gelen alanın değerini döndürür.
    /// Bilinmeyen anahtar için <see cref="InvalidOperationException"/> fırlatır.</summary>
    public string Deger(string anahtar)
        => Eslem.First(x => x.ResourceKey == anahtar).Get(this);

    /// <summary>
    /// Bir <see cref="IStringLocalizer"/>'dan <see cref="CalsalorGridEtiketleri"/>
    /// çözümler. Her anahtar için localizer'dan okunan değer (ResourceNotFound
    /// değilse ve boş değilse) o alanın üzerine yazılır; yoksa
    /// <see cref="Varsayilan"/>'taki hardcoded değer kalır. Hiçbir anahtar
    /// bulunmazsa tüm <see cref="Varsayilan"/>'a dönmüş olur — entegrasyon
    /// tamamen opsiyonel.
    /// </summary>
    public static CalsalorGridEtiketleri Coz(IStringLocalizer localizer)
    {
        // A null localizer fails right away. There is no silent fallback to defaults, so a caller
        // that wants the defaults uses Varsayilan directly.
        ArgumentNullException.ThrowIfNull(localizer);
        // The walk starts from the shared Varsayilan instance. Every override goes through a
        // `with` copy, so Varsayilan itself is never mutated, and other grids or later calls keep
        // seeing the hardcoded defaults. When no key resolves, the very same Varsayilan instance
        // is returned rather than a copy.
        var sonuc = Varsayilan;
        // Every accepted value makes a fresh record copy. With 36 keys that is at most 36
        // short-lived copies per call. Only the last copy survives as the result.
        foreach (var (anahtar, _, with) in Eslem)
        {
            // A missing key normally gives back a LocalizedString whose ResourceNotFound is true,
            // and that check is what keeps the Turkish default. An empty translation is also
            // skipped, so a resource entry with an empty value cannot blank out a label; it falls
            // back to the default instead. Whitespace-only values are not filtered and do replace
            // the default.
            var deger = localizer[anahtar];
            // The read value is used only when the localizer reports the key as found and gives a
            // non-empty string. In every other case the field keeps whatever sonuc already holds.
            if (!deger.ResourceNotFound && !string.IsNullOrEmpty(deger.Value))
                sonuc = with(sonuc, deger.Value);
        }
        // Texts containing "{0}" or "{1}", such as GorunumSilOnay and SunucuAramaBilgi, are
        // returned exactly as the resource holds them. The placeholders are not checked here, so a
        // translation should keep the same placeholder indices the defaults use.
        return sonuc;
    }
}
