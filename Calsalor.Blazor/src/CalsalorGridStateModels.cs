/*
 * Defines a versioned grid screen state (search, sorting, filters, groups, hidden columns, column
 * order, widths) and its JSON round trip. Yaz stamps the current version and writes JSON without
 * null properties. Oku turns blank, malformed or out-of-range-version input into null and
 * otherwise runs Normalize, so every list and dictionary is non-null and dictionary keys compare
 * case-insensitively. Yerlestir fits a loaded state to the current column definitions: Temizle
 * drops entries for unknown columns, KolonSirasiBirlestir merges the order, and default-hidden
 * columns absent from the saved order join the hidden set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calsalor.Blazor;

public sealed record CalsalorGridDurum
{
    /// <summary>
    /// When the JSON has no Surum property this initializer value stays, so such input is read as
    /// version 1.
    /// </summary>
    public int Surum { get; init; } = 1;
    public string Arama { get; init; } = "";
    public List<CalsalorGridSiralama> Siralama { get; init; } = [];
    /// <summary>
    /// Keys are column names; every dictionary here uses OrdinalIgnoreCase, so "Ad" and "ad"
    /// address the same column.
    /// </summary>
    public Dictionary<string, string> KolonFiltre { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<string>> SetHaric { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, CalsalorGridTarihFiltre> TarihFiltre { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);
    public List<string> Gruplar { get; init; } = [];
    public List<string> Gizli { get; init; } = [];
    // Kolonlarin fiziksel sirasi.
    public List<string> KolonSirasi { get; init; } = [];
    // Kolon genislikleri — anahtar kolon adi.
    public Dictionary<string, string> Genislik { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);
}
public sealed record CalsalorGridSiralama(string Kolon, bool Azalan);
public sealed record CalsalorGridTarihFiltre(DateOnly? Bas, DateOnly? Bit);

/// <summary>
/// Grid ekran durumunu yazmak/okumak icin JSON donusumu + surum.
/// </summary>
public static class CalsalorGridDurumJson
{
    /// <summary>
    /// Written into every output by Yaz; Oku returns null for any stored version above this or
    /// below 1.
    /// </summary>
    public const int MevcutSurum = 1;

    /// <summary>
    /// Skip makes unknown JSON properties be ignored instead of failing the read.
    /// </summary>
    private static readonly JsonSerializerOptions Ayar = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    public static string Yaz(CalsalorGridDurum durum)
    {
        ArgumentNullException.ThrowIfNull(durum);
        // The with-copy sets the version without changing the caller's record.
        return JsonSerializer.Serialize(durum with { Surum = MevcutSurum }, Ayar);
    }

    /// <summary>Bozuk, bos veya desteklenmeyen surumde durum yok (null) sayilir.</summary>
    public static CalsalorGridDurum? Oku(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        CalsalorGridDurum? d;
        try
        {
            // A JSON literal null deserializes to null rather than throwing and is rejected below.
            d = JsonSerializer.Deserialize<CalsalorGridDurum>(json, Ayar);
        }
        catch (JsonException)
        {
            return null;
        }
        // With MevcutSurum 1, stored versions 0 and 2 both give null.
        if (d is null || d.Surum < 1 || d.Surum > MevcutSurum)
            return null;
        return Normalize(d);
    }

    public static CalsalorGridDurum Temizle(CalsalorGridDurum durum, IEnumerable<string> kolonlar)
    {
        // Every filter below matches column names against this set case-insensitively.
        var kmSet = new HashSet<string>(kolonlar, StringComparer.OrdinalIgnoreCase);
        // Each list keeps the first of any case-insensitive duplicates; sorting
        // [("Ad",false),("ad",true)] becomes [("Ad",false)].
        return durum with
        {
            Siralama = durum.Siralama.Where(s => kmSet.Contains(s.Kolon))
                .DistinctBy(s => s.Kolon, StringComparer.OrdinalIgnoreCase).ToList(),
            KolonFiltre = Suz(durum.KolonFiltre, kmSet),
            SetHaric = Suz(durum.SetHaric, kmSet),
            TarihFiltre = Suz(durum.TarihFiltre, kmSet),
            Gruplar = durum.Gruplar.Where(kmSet.Contains)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            Gizli = durum.Gizli.Where(kmSet.Contains)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            KolonSirasi = durum.KolonSirasi.Where(kmSet.Contains)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            Genislik = Suz(durum.Genislik, kmSet)
        };
    }

    /// <summary>
    /// Kaydedilen siralamayi guncel kolon tanimi ile duzeltir:
    /// kayitta olup tanimda olmayanlari atar, tanimda olup kayitta olmayan
    /// kolonlari SONA ekler.
    /// </summary>
    public static List<string> KolonSirasiBirlestir(
        IReadOnlyList<string> kayitli, IReadOnlyList<string> tanimli)
    {
        // Saved order wins for known columns; kayitli [B, X, A] with tanimli [A, B, C] gives [B,
        // A] here, then [B, A, C].
        var sonuc = kayitli.Where(x => tanimli.Contains(x, StringComparer.OrdinalIgnoreCase)).ToList();
        foreach (var k in tanimli)
        {
            // Definition order decides where the new columns are appended.
            if (!sonuc.Contains(k, StringComparer.OrdinalIgnoreCase))
                sonuc.Add(k);
        }
        return sonuc;
    }

    /// <summary>
    /// Kayitli durumu guncel kolon tanimina yerlestirir: durum tanimdaki kolonlara
    /// gore temizlenir, kolon sirasi birlestirilir; kayitli kolon sirasinda hic
    /// gecmeyen ve varsayilan olarak gizli olan kolonlar gizli kumesine eklenir.
    /// </summary>
    public static (CalsalorGridDurum Durum, List<string> Sira, HashSet<string> YeniGizli) Yerlestir(
        CalsalorGridDurum durum, IReadOnlyList<(string Kolon, bool Gizli)> kolonlar)
    {
        ArgumentNullException.ThrowIfNull(durum);
        var tanimlar = kolonlar.Select(k => k.Kolon).ToList();
        // Cleaning first means later checks see only columns that still exist.
        var temiz = Temizle(durum, tanimlar);

        var gizli = new HashSet<string>(temiz.Gizli, StringComparer.OrdinalIgnoreCase);
        foreach (var (kolon, varsayilanGizli) in kolonlar)
        {
            // Default-hidden column C with saved order [A, B] becomes hidden; if the saved order
            // already lists C, only the saved Gizli list decides.
            if (varsayilanGizli && !temiz.KolonSirasi.Contains(kolon, StringComparer.OrdinalIgnoreCase))
                gizli.Add(kolon);
        }

        // The merged order is returned separately; the returned state's KolonSirasi remains the
        // cleaned saved list.
        return (temiz, KolonSirasiBirlestir(temiz.KolonSirasi, tanimlar), gizli);
    }

    /// <summary>Okunan durumda eksik/null alanlari tamamla (model degisince
    /// eski kayitlar kirilmasin).</summary>
    private static CalsalorGridDurum Normalize(CalsalorGridDurum d) => d with
    {
        Arama = d.Arama ?? "",
        Siralama = d.Siralama?.Where(s => !string.IsNullOrEmpty(s?.Kolon)).ToList() ?? [],
        KolonFiltre = Ci(d.KolonFiltre),
        SetHaric = Ci(d.SetHaric?.Where(x => x.Value is not null).ToDictionary(x => x.Key, x => x.Value)),
        TarihFiltre = Ci(d.TarihFiltre?.Where(x => x.Value is not null).ToDictionary(x => x.Key, x => x.Value)),
        Gruplar = d.Gruplar ?? [],
        Gizli = d.Gizli ?? [],
        KolonSirasi = d.KolonSirasi ?? [],
        Genislik = Ci(d.Genislik)
    };

    /// <summary>Sozluk anahtarlarini buyuk/kucuk harf duyarsiz karsilastirmali hale getirir.</summary>
    private static Dictionary<string, T> Ci<T>(Dictionary<string, T>? s) =>
        s is null ? new(StringComparer.OrdinalIgnoreCase) : new(s, StringComparer.OrdinalIgnoreCase);

    /// <summary>Sozlugu verilen anahtar kumesiyle suzer (buyuk/kucuk harf duyarsiz).</summary>
    private static Dictionary<string, T> Suz<T>(Dictionary<string, T> s, HashSet<string> k) =>
        new(s.Where(x => k.Contains(x.Key)), StringComparer.OrdinalIgnoreCase);
}
