using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Calsalor.Blazor;

/// <summary>
/// Grid kolonları için otomatik varsayılan sıralama seçimi ve sıralamanın JSON olarak yazılıp okunması.
/// Liste yalın (alan, başlık, tür) üçlüsü alır.
/// </summary>
public static class CalsalorGridOtomatikSiralama
{
    public static (string Alan, bool Artan)? Sec(IReadOnlyList<(string Alan, string Baslik, GridColType Tur)> kolonlar)
    {
        if (kolonlar.Count == 0)
            return null;

        // 1) İlk kolon bir kod alanıysa (kod / kodu / code).
        var kod = kolonlar[0];
        // Steps 1 and 2 look only at the first column. A later code or name column is reached only
        // in step 5, after every date column.
        if (Tur(kod, KodSozcukleri))
            return (kod.Alan, false);

        // 2) İlk kolon bir ad alanıysa (ad / adi / name / unvan / isim ...).
        var ad = kolonlar[0];
        if (Tur(ad, AdSozcukleri))
            return (ad.Alan, false);

        // 3) Sözcüklerinde "islem" geçen bir tarih alanı.
        var c = kolonlar.FirstOrDefault(k => Sozcukler(k).Contains("islem") && Tur(k, TarihSozcukleri));

        // 4) Herhangi bir tarih alanı: önce Date türündekiler, sonra en az sözcüklü olan.
        if (c.Alan == null)
            c = System.Linq.Enumerable.ThenBy(
                    kolonlar.Where(k => Tur(k, TarihSozcukleri)).OrderBy(k => k.Tur == GridColType.Date ? 0 : 1),
                    k => Sozcukler(k).Count)
                .FirstOrDefault();

        // A default tuple has a null Alan, which marks "not found" here. OrderBy is stable, so
        // tied date columns keep their list order.
        if (c.Alan != null)
            return (c.Alan, true);

        // 5) Tarih yoksa listedeki ilk kod alanı, o da yoksa ilk ad alanı.
        var kod2 = kolonlar.FirstOrDefault(k => Tur(k, KodSozcukleri));
        if (kod2.Alan != null)
            return (kod2.Alan, false);

        var ad2 = kolonlar.FirstOrDefault(k => Tur(k, AdSozcukleri));
        return ad2.Alan == null ? null : (ad2.Alan, false);
    }

    // Sıralamayı [[alan, artanMi], ...] biçiminde JSON olarak yazar; sıralama boşsa null döner.
    public static string? Yaz(IEnumerable<(string Alan, bool Artan)> siralama)
    {
        var dizi = siralama.Select(s => new object[] { s.Alan, s.Artan }).ToList();
        // An empty order gives null rather than "[]". One entry ("Ad", true) is written as
        // [["Ad",true]].
        return dizi.Count == 0 ? null : JsonSerializer.Serialize(dizi);
    }

    // Alanı kolonlara karşı sınamaz; yalnızca [alan, artanMi] biçimindeki öğeleri alır.
    // Geçersiz JSON'da boş liste döner.
    public static List<(string Alan, bool Artan)> Oku(string? json)
    {
        var sonuc = new List<(string Alan, bool Artan)>();
        if (string.IsNullOrWhiteSpace(json)) return sonuc;

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return sonuc;

            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // Items of any other shape are skipped one by one, and repeated fields are kept.
                if (el.ValueKind == JsonValueKind.Array && el.GetArrayLength() == 2
                    && el[0].ValueKind == JsonValueKind.String
                    && el[1].ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    sonuc.Add((el[0].GetString()!, el[1].GetBoolean()));
                }
            }
        }
        catch (JsonException)
        {
            sonuc.Clear();
        }

        return sonuc;
    }

    // Bir kolon, alan adının ya da başlığının son sözcüğü kümede geçiyorsa eşleşir.
    private static readonly HashSet<string> KodSozcukleri = new(StringComparer.Ordinal) { "kod", "kodu", "code" };
    private static readonly HashSet<string> AdSozcukleri = new(StringComparer.Ordinal) { "ad", "adi", "name", "unvan", "unvani", "isim", "ismi" };
    private static readonly HashSet<string> TarihSozcukleri = new(StringComparer.Ordinal) { "tarih", "tarihi", "date" };

    /// <summary>
    /// The field name is tried first, then the title, and only the last word counts, so
    /// "KodAciklama" is not a code column.
    /// </summary>
    private static bool Tur((string Alan, string Baslik, GridColType Tur) k, HashSet<string> kume)
    {
        var a = SonSozcuk(k.Alan);
        if (a != null && kume.Contains(a)) return true;
        var b = SonSozcuk(k.Baslik);
        return b != null && kume.Contains(b);
    }

    private static string? SonSozcuk(string s)
    {
        var b = Bol(s);
        return b.Count == 0 ? null : b[^1];
    }

    /// <summary>
    /// Field and title words are merged, so a word in both counts once toward the word count used
    /// in step 4.
    /// </summary>
    private static HashSet<string> Sozcukler((string Alan, string Baslik, GridColType Tur) k)
    {
        var set = new HashSet<string>();
        foreach (var x in Bol(k.Alan)) set.Add(x);
        foreach (var x in Bol(k.Baslik)) set.Add(x);
        return set;
    }

    /// <summary>
    /// Splits on each non-letter-or-digit and before a capital that follows a lowercase letter, so
    /// "IslemTarihi" gives "islem", "tarihi", but a capital run like "KODNO" stays one word.
    /// </summary>
    private static List<string> Bol(string s)
    {
        var sonuc = new List<string>();
        if (string.IsNullOrWhiteSpace(s)) return sonuc;

        var sb = new StringBuilder();
        void Ekle() { if (sb.Length > 0) { sonuc.Add(sb.ToString()); sb.Clear(); } }

        var onceki = ' ';
        foreach (var c in s!)
        {
            if (!char.IsLetterOrDigit(c)) { Ekle(); onceki = ' '; continue; }

            // büyük harf + öncesinde küçük harf (iStemleri, fooBar)
            if (char.IsUpper(c) && char.IsLower(onceki)) Ekle();
            sb.Append(Sade(c));
            // Keeps the raw character, because the case test above must run before Sade lowercases
            // it.
            onceki = c;
        }
        Ekle();
        return sonuc;
    }

    // aksansız + invariant küçük harf — Türkçe büyük/küçük i/ı farkını kaldırır
    private static char Sade(char c) => c switch
    {
        'I' or 'i' or 'İ' or 'ı' => 'i',
        'Ş' or 'ş' => 's',
        'Ğ' or 'ğ' => 'g',
        'Ü' or 'ü' => 'u',
        'Ö' or 'ö' => 'o',
        'Ç' or 'ç' => 'c',
        _ => char.ToLowerInvariant(c),
    };

}
