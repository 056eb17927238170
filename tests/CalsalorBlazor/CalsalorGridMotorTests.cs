/*
 * Drives the grid engine directly, with no rendering: a row list and column specs go through
 * Filter, Sort, Group, GroupTree and GrandTotal, and the tests inspect the rows or visual lines
 * that come back. Group output is one flat list of header, data and footer entries, and collapse
 * state comes in as a set of group paths. Also covers the in-memory view-template store, which
 * matches saved layouts by screen and name, and the JSON helper that writes and reads grid state.
 */
using Calsalor.Blazor;
using Xunit;

namespace BorcTakip.Tests.CalsalorBlazor;

public class CalsalorGridMotorTests
{
    /// <summary>
    /// The nullable amount shows how empty numbers sort and aggregate.
    /// </summary>
    private sealed record R(string Bolge, string Sehir, decimal? Tutar);

    /// <summary>
    /// Specs are positional: key, value accessor, then type and aggregate. Only the first sets a
    /// display title, and grouping uses that title in header labels.
    /// </summary>
    private static readonly List<CalsalorGridEngine.ColumnSpec<R>> Kolon =
    [
        new("bolge", r => r.Bolge, Title: "Bölge"),
        new("sehir", r => r.Sehir),
        new("tutar", r => r.Tutar, GridColType.Number, GridAggregate.Sum),
    ];

    private static readonly R[] Veri =
    [
        new("Ege", "İzmir", 10), new("Ege", "Aydın", 5), new("İç", "Ankara", -3), new("İç", "Çorum", null),
    ];

    [Fact]
    public void Filtre_turkce_harfe_duyarsiz_sira_sayisal_ve_kararli()
    {
        // Global search "IZMIR" must match the dotted capital form, so matching folds Turkish
        // case; the dictionary form filters a single column by substring.
        Assert.Equal(["İzmir"], CalsalorGridEngine.Filter(Veri, Kolon, null, "IZMIR").Select(r => r.Sehir));
        Assert.Equal(["Çorum"], CalsalorGridEngine.Filter(Veri, Kolon, new Dictionary<string, string> { ["sehir"] = "çor" }, null).Select(r => r.Sehir));
        // Sayısal kolonda boş değer artan sırada sona düşer; eşitlikte özgün sıra korunur.
        Assert.Equal(["Ankara", "Aydın", "İzmir", "Çorum"], CalsalorGridEngine.Sort(Veri, Kolon, [("tutar", false)]).Select(r => r.Sehir));
        // Both Ege rows tie on the key and keep their input order, and so do the İç rows, so the
        // sort must be stable.
        Assert.Equal(["İzmir", "Aydın", "Ankara", "Çorum"], CalsalorGridEngine.Sort(Veri, Kolon, [("bolge", false)]).Select(r => r.Sehir));
        // Tarihler takvim sırasıyla dizilir, gün.ay metniyle değil.
        DateOnly yeni = new(2025, 1, 1), eski = new(2024, 12, 31);
        // In ("t", false) the flag is the descending switch, so false sorts ascending by the
        // DateOnly value.
        Assert.Equal([eski, yeni], CalsalorGridEngine.Sort([yeni, eski], [new CalsalorGridEngine.ColumnSpec<DateOnly>("t", d => d, GridColType.Date)], [("t", false)]));
    }

    [Fact]
    public void Gruplama_baslik_sayisi_toplam_satiri_ve_kapali_grup()
    {
        // Ege sums 10+5=15; İç gives -3 because the null amount adds nothing; the grand total is
        // 10+5-3=12.
        var g = CalsalorGridEngine.Group(Veri, ["bolge"], Kolon);
        var basliklar = g.Visuals.Where(v => v.Header).ToList();
        Assert.Equal(["Bölge: Ege", "Bölge: İç"], basliklar.Select(v => v.Label));
        Assert.Equal(2, basliklar[0].Count);
        var toplamlar = g.Visuals.Where(v => v.Footer).ToList();
        Assert.Equal([15m, -3m], toplamlar.Select(v => v.Agg!["tutar"]));
        Assert.Equal(12m, CalsalorGridEngine.GrandTotal(Veri, Kolon)!["tutar"]);

        // Collapsed groups are named by path; their data rows disappear but their header line
        // stays.
        var kapali = CalsalorGridEngine.Group(Veri, ["bolge"], Kolon, new HashSet<string> { "Ege" });
        Assert.DoesNotContain(kapali.Visuals, v => v.IsData && v.Row!.Bolge == "Ege");
        Assert.Contains(kapali.Visuals, v => v.Header && v.Path == "Ege");
        // showTotals: false removes every footer line.
        Assert.DoesNotContain(CalsalorGridEngine.Group(Veri, ["bolge"], Kolon, showTotals: false).Visuals, v => v.Footer);
    }

    [Fact]
    public void Agac_ust_dugumlere_toplar()
    {
        // The parent map makes A the root of A1 and A2; rows are placed by their city field.
        var ust = new Dictionary<string, string?> { ["A"] = null, ["A1"] = "A", ["A2"] = "A" };
        var satirlar = new[] { new R("A", "A1", 4), new R("A", "A2", 6) };
        var g = CalsalorGridEngine.GroupTree(satirlar, r => r.Sehir, k => ust[k], Kolon);
        var kok = Assert.Single(g.Visuals, v => v.Header);
        // The single root header counts both leaf rows and sums 4+6=10.
        Assert.Equal(("A", 2, 10m), (kok.Label, kok.Count, kok.Agg!["tutar"]));
    }

    [Fact]
    public async Task Sablon_deposu_ayni_adin_ustune_yazar_cakisan_adi_reddeder_tek_varsayilan_tutar()
    {
        var d = new CalsalorBellekGridSablonDeposu();
        // Names compare trimmed and without regard to case. Saving "aylık" replaces "Aylık" in
        // place, keeping its Id and its default flag even though false was passed.
        var a = await d.KaydetAsync("ekran", "Aylık", "{}", varsayilan: true);
        var b = await d.KaydetAsync("ekran", " Yıllık ", "{}", varsayilan: false);
        var a2 = await d.KaydetAsync("ekran", "aylık", "{\"Arama\":\"x\"}", varsayilan: false);
        Assert.Equal(a.Id, a2.Id);
        Assert.True(a2.Varsayilan);
        Assert.Equal("Yıllık", b.Ad);

        // Renaming onto an existing name in another case throws, and the exception carries the
        // requested name exactly as typed.
        var hata = await Assert.ThrowsAsync<CalsalorGridSablonAdCakismasi>(() => d.YenidenAdlandirAsync("ekran", b.Id, "AYLık"));
        Assert.Equal("AYLık", hata.Ad);

        // Making the second template the default clears the flag on the first, so exactly one
        // default remains; another screen key lists nothing.
        await d.VarsayilanYapAsync("ekran", b.Id);
        var liste = await d.ListeleAsync("ekran");
        Assert.Equal([b.Id], liste.Where(s => s.Varsayilan).Select(s => s.Id));
        Assert.Empty(await d.ListeleAsync("baska"));
    }

    [Fact]
    public void Durum_json_yazilip_okunur()
    {
        var d = new CalsalorGridDurum { Arama = "ali", Siralama = [new("tutar", true)], Gruplar = ["bolge"] };
        // Writing and reading back keeps search, sort column, sort direction and groups; malformed
        // JSON gives null instead of throwing.
        var o = CalsalorGridDurumJson.Oku(CalsalorGridDurumJson.Yaz(d))!;
        Assert.Equal(("ali", "tutar", true, "bolge"), (o.Arama, o.Siralama[0].Kolon, o.Siralama[0].Azalan, o.Gruplar[0]));
        Assert.Null(CalsalorGridDurumJson.Oku("{bozuk"));
    }
}
