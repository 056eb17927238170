using System.Globalization;

namespace Calsalor.Blazor;

/// <summary>
/// <see cref="CalsalorNumber"/> ile <see cref="CalsalorMoney"/> bileşenlerinin paylaştığı saf (render'siz) sayı biçimi
/// mantığı. Bilinçli birkaç tasarım tercihi:
///
/// <list type="bullet">
///   <item><b>Yuvarlama:</b> <c>MidpointRounding.AwayFromZero</c> — 0.5 kuruş gibi uçlar banka-tipi (çift sayıya)
///   değil, sıfırdan uzağa yuvarlanır.</item>
///   <item><b>Ayrıştırma:</b> <see cref="Ayristir"/> tr-TR ve İngilizce biçimlerinin İKİSİNİ de kabul eder:
///   Türkçe <c>1.234,56</c>, İngilizce <c>1,234.56</c> ve tek noktalı <c>12.3</c>. Belirsizse (<c>1.234</c> — TR'de bin,
///   EN'de ondalık) varsayılan Türkçe (<c>1234</c>).</item>
///   <item><b>Geçersiz girdide eski değer korunur</b> (bkz. <see cref="Uygula"/>).</item>
///   <item><b>Sınırlama sırası:</b> önce yuvarlama, sonra Min/Max; zorunlu taban her zaman kazanır.</item>
/// </list>
/// </summary>
public static class CalsalorSayiBicimi
{
    /// <summary>Türkçe locale (<c>tr-TR</c>): ondalık ayraç <c>,</c>, binlik <c>.</c>.</summary>
    public static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Para tutarı girişlerinin (<see cref="CalsalorMoney"/>) sabit kuruş sayısı.</summary>
    public const int ParaBasamak = 2;

    /// <summary>Basamak sayısını makul bir sınıra çeker (0–10).</summary>
    public static int Basamak(int basamak) => Math.Clamp(basamak, 0, 10);

    /// <summary>
    /// Kullanıcı metnini <see cref="decimal"/>'e çevirir; geçersizse <c>null</c>. Boşluklar atılır, eksi işareti (<c>−</c>)
    /// normalleştirilir, sondaki eksi başa taşınır. Kabul edilen biçimler:
    /// <list type="bullet">
    ///   <item><c>1234,56</c> — ondalık ayraç var, binlik yok</item>
    ///   <item><c>1.234,56</c> · <c>1.234.567,89</c> — tr-TR</item>
    ///   <item><c>1,234.56</c> — İngilizce; son ayraç nokta olduğundan ayraçlar yer değiştirir</item>
    ///   <item><c>1234</c> · <c>-5</c></item>
    ///   <item><c>12.3</c> — tek nokta ve ardından 3 hane DEĞİL → ondalık</item>
    ///   <item><c>1.234</c> — tek nokta, ardından TAM 3 hane → binlik (belirsizlikte Türkçe varsayım)</item>
    /// </list>
    /// Kabul edilmez: birden fazla ondalık ayracı (<c>1,23,45</c>), geçersiz binlik grupları (<c>1.2.3</c>),
    /// geçersiz rakam kümesi (<c>abc</c>).
    /// </summary>
    public static decimal? Ayristir(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        // Regular, no-break and narrow no-break spaces are all removed, so "1 234,5" parses as
        // 1234.5; the Unicode minus becomes ASCII '-' for the invariant parse below.
        var t = metin.Trim().Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "").Replace('−', '-');
        if (t.Length == 0) return null;
        // Sondaki eksi işareti (ör. "5,00-") başa taşınır.
        if (t.Length > 1 && t.EndsWith('-') && !t.StartsWith('-')) t = "-" + t[..^1];

        // İngilizce biçim ("1,234.56"): son ayraç nokta ise iki ayraç yer değiştirir ("1.234,56").
        if (t.Contains(',') && t.Contains('.') && t.LastIndexOf('.') > t.LastIndexOf(','))
            t = t.Replace(',', '\u0001').Replace('.', ',').Replace('\u0001', '.');

        // From here on a comma is always the decimal separator and dots are thousands or a lone
        // decimal point.
        var virgul = t.Count(c => c == ',');
        var nokta = t.Count(c => c == '.');

        if (virgul > 1) return null; // birden fazla ondalık ayracı geçersiz

        string cekirdek;
        if (virgul == 1)
        {
            // Ondalık ayracı = virgül. Öncesindeki nokta(lar) binlik olmak zorunda; sonrasında nokta olamaz.
            var ayraclar = t.Split(',');
            // "1.234,5" passes; "12.34,5" fails the group check and "1,2.3" has a dot after the
            // comma.
            if (ayraclar[1].Contains('.') || !BinlikGecerli(ayraclar[0])) return null;
            cekirdek = ayraclar[0].Replace(".", "") + "." + ayraclar[1];
        }
        else if (nokta == 1)
        {
            // Belirsiz: sonrasında tam 3 hane varsa binlik (1.234), aksi halde (ör. 12.3) ondalık.
            var ondalikAyraci = t.IndexOf('.');
            // Exactly three digits after a single dot preceded by a 1–3 digit group means thousands:
            // "1.234" → 1234, but "12.3" → 12.3 and ".123" → 0.123.
            cekirdek = t.Length - ondalikAyraci - 1 == 3 && ondalikAyraci > 0 && char.IsAsciiDigit(t[ondalikAyraci - 1]) && BinlikGecerli(t)
                ? t.Replace(".", "")
                : t;
        }
        else if (nokta > 1)
        {
            // Several dots can only be thousands, e.g. "1.234.567" → 1234567; "1.2.3" is rejected.
            if (!BinlikGecerli(t)) return null;
            cekirdek = t.Replace(".", "");
        }
        else
        {
            cekirdek = t; // ayraç yok
        }

        // Only a leading sign and '.' are allowed, so stray letters or a "+-" mix make this fail
        // and return null.
        return decimal.TryParse(cekirdek, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var sonuc)
            ? sonuc
            : null;
    }

    /// <summary>Tam kısım noktalı binliklere uygun mu — ilk parça 1–3, sonraki her parça tam 3 haneli.</summary>
    private static bool BinlikGecerli(string tamKisim)
    {
        if (!tamKisim.Contains('.')) return true;
        // A leading sign is ignored so "-1.234" is grouped as "1.234".
        var parcalar = tamKisim.TrimStart('-', '+').Split('.');
        var ilk = parcalar[0].Length;
        if (ilk < 1 || ilk > 3) return false;
        return parcalar.Skip(1).All(p => p.Length == 3);
    }

    /// <summary><see cref="Tr"/> üzerinden binlik ayraçlı, sabit basamaklı görüntüleme biçimi; değer yoksa boş metin.</summary>
    public static string Goster(decimal? d, int basamak) => d is null ? "" : d.Value.ToString("N" + Basamak(basamak), Tr);

    /// <summary>Odak aldığında değeri düzenlenebilir biçimde gösterir: binlik ayraçlı, sondaki gereksiz sıfırlar kesilmiş.</summary>
    public static string DuzenleGruplu(decimal? d) => d is null ? "" : d.Value.ToString("#,0.##########", Tr);

    /// <summary>Sabit-nokta yuvarlama (<see cref="MidpointRounding.AwayFromZero"/>).</summary>
    public static decimal Yuvarla(decimal d, int basamak) => Math.Round(d, Basamak(basamak), MidpointRounding.AwayFromZero);

    /// <summary>Yapılandırılmış Min/Max ile sınırlar; zorunlu taban her zaman kazanır.</summary>
    public static decimal Sinirla(decimal d, decimal? min, decimal? max)
    {
        // Max is applied before min, so if min > max the result is min, which is how the required
        // floor always wins.
        if (max is { } b && d > b) d = b;
        if (min is { } a && d < a) d = a;
        return d;
    }

    /// <summary>
    /// Kullanıcı metnini <see cref="Ayristir"/> + <see cref="Yuvarla"/> + <see cref="Sinirla"/> zinciriyle dönüştürür;
    /// boş metinde <c>null</c>, geçersiz girdide <paramref name="eski"/> korunur.
    /// </summary>
    public static decimal? Uygula(string? metin, decimal? eski, int basamak, decimal? min = null, decimal? max = null)
    {
        // Clearing the field deliberately clears the value instead of keeping the old one.
        if (string.IsNullOrWhiteSpace(metin)) return null;
        // Unparseable text keeps the previous value, which is still rounded and clamped again
        // below.
        var d = Ayristir(metin) ?? eski;
        return d is null ? null : Sinirla(Yuvarla(d.Value, basamak), min, max);
    }

    /// <summary>Klavye ipucu basamağa bağlı: tam sayı → <c>numeric</c>, kesir → <c>decimal</c>.</summary>
    public static string KlavyeIpucu(int basamak) => Basamak(basamak) <= 0 ? "numeric" : "decimal";
}
