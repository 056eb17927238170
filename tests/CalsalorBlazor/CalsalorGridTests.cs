/*
 * Renders the generic grid component with bUnit over three fixed rows and checks what a user sees
 * after clicks and typing. That covers data row order, filter counters, group header and footer
 * rows, the grand total row and the empty-list text. Every test builds the grid through one
 * helper, which fixes items and columns, turns off automatic default sorting and then lets the
 * test add its own parameters. Rows are identified by the text of their first cell.
 */
using Bunit;
using Calsalor.Blazor;
using Xunit;

namespace BorcTakip.Tests.CalsalorBlazor;

public class CalsalorGridTests : BunitContext
{
    public sealed record Satir(string Ad, string Tur, decimal Tutar, DateTime Tarih);

    private static readonly Satir[] Veri =
    [
        new("Çınar", "Mal", 30m, new DateTime(2026, 1, 5)),
        new("Ayvaz", "Hizmet", 10m, new DateTime(2026, 2, 1)),
        new("Böke", "Mal", 20m, new DateTime(2026, 3, 9)),
    ];

    /// <summary>
    /// Amount and date columns give a typed Value for sorting and totals and a Text for display.
    /// The type column uses a set filter and the date column a date filter.
    /// </summary>
    private static List<CalsalorColumn<Satir>> Kolonlar() =>
    [
        new() { Key = "ad", Title = "Ad", Text = s => s.Ad },
        new() { Key = "tur", Title = "Tür", Text = s => s.Tur, Filter = CalsalorColFilterKind.Set },
        new() { Key = "tutar", Title = "Tutar", Type = GridColType.Number, Aggregate = GridAggregate.Sum, Format = "N2",
                Value = s => s.Tutar, Text = s => s.Tutar.ToString() },
        new() { Key = "tarih", Title = "Tarih", Type = GridColType.Date, Filter = CalsalorColFilterKind.Date,
                Value = s => s.Tarih, Text = s => s.Tarih.ToString("dd.MM.yyyy") },
    ];

    /// <summary>
    /// Loose mode makes any JS interop call from the grid return defaults instead of failing the
    /// test.
    /// </summary>
    public CalsalorGridTests() => JSInterop.Mode = JSRuntimeMode.Loose;

    private IRenderedComponent<CalsalorGrid<Satir>> Ciz(Action<ComponentParameterCollectionBuilder<CalsalorGrid<Satir>>>? ek = null)
        => Render<CalsalorGrid<Satir>>(p =>
        {
            // Automatic default sort is off, so rows stay in input order until a test sorts them.
            p.Add(x => x.Items, Veri).Add(x => x.Columns, Kolonlar()).Add(x => x.AutoDefaultSort, false);
            ek?.Invoke(p);
        });

    /// <summary>
    /// Reads the first cell of each data row, which is the name column.
    /// </summary>
    private static List<string> Adlar(IRenderedComponent<CalsalorGrid<Satir>> g)
        => g.FindAll("tr.calsalor-data-row").Select(r => r.Children[0].TextContent).ToList();

    [Fact]
    public void Baslik_tiklamasi_siralar_ikincisi_tersine_cevirir()
    {
        var g = Ciz();
        // The first header click sorts ascending by amount (10, 20, 30) and shows ▲; a second
        // click on the same header reverses the order.
        g.FindAll("th[data-col=tutar]")[0].Click();
        Assert.Equal(["Ayvaz", "Böke", "Çınar"], Adlar(g));
        Assert.Contains("▲", g.Find("th[data-col=tutar]").TextContent);
        g.Find("th[data-col=tutar]").Click();
        Assert.Equal(["Çınar", "Böke", "Ayvaz"], Adlar(g));
    }

    [Fact]
    public void Metin_ve_set_filtresi_satirlari_daraltir_sayac_guncellenir()
    {
        var g = Ciz();
        // Typing in the first filter-row input narrows the name column; the footer shows visible
        // rows over total rows.
        g.Find("tr.calsalor-filter-row input.calsalor-input").Input("ayv");
        Assert.Equal(["Ayvaz"], Adlar(g));
        Assert.Contains("1 / 3", g.Find(".calsalor-grid-foot").TextContent);

        g.Find("tr.calsalor-filter-row input.calsalor-input").Input("");
        // Opening the set filter lists the distinct type values. Unchecking one leaves the two
        // rows of the other value, and the button reports one of two values selected.
        g.Find("[data-set-filter=tur] button").Click();
        var hizmet = g.FindAll(".calsalor-setfilter-list label").Single(l => l.TextContent.Contains("Hizmet"));
        hizmet.QuerySelector("input")!.Change(false);
        Assert.Equal(["Çınar", "Böke"], Adlar(g));
        Assert.Contains("1/2", g.Find("[data-set-filter=tur] button").TextContent);
    }

    [Fact]
    public void Gruplama_grup_basligi_grup_toplami_ve_genel_toplam_cizer()
    {
        // Grouping by type puts the one-row group first and the two-row group second, marked (2).
        // That group's footer sums 30+20 to 50,00 under N2 with comma decimals, and the grand
        // total is 60,00.
        var g = Ciz(p => p.Add(x => x.EnableGrouping, true).Add(x => x.DefaultGroup, "tur"));
        var basliklar = g.FindAll("tr.calsalor-group-row").Select(r => r.TextContent).ToList();
        Assert.Equal(2, basliklar.Count);
        Assert.Contains("Tür: Hizmet", basliklar[0]);
        Assert.Contains("(2)", basliklar[1]);
        var toplamlar = g.FindAll("tr.calsalor-group-footer").Select(r => r.TextContent).ToList();
        Assert.Contains(toplamlar, t => t.Contains("Mal") && t.Contains("50,00"));
        Assert.Contains("60,00", g.Find("tr.calsalor-grand-total").TextContent);
        // Gruplanan kolon gizlenir, çip olarak görünür.
        Assert.Empty(g.FindAll("th[data-col=tur]"));
        Assert.Contains("Tür", g.Find(".calsalor-group-chip").TextContent);

        // Grubu kapatmak satırlarını gizler, toplamı başlıkta gösterir.
        g.FindAll("tr.calsalor-group-row")[1].Click();
        // After the second group is collapsed, only the 10 row of the first group stays, and the
        // collapsed header carries its 50,00 total.
        Assert.Equal(["Ayvaz"], Adlar(g));
        Assert.Contains("50,00", g.FindAll("tr.calsalor-group-row")[1].TextContent);
    }

    [Fact]
    public void Satir_tiklamasi_bildirilir_bos_listede_bos_metni_cizilir()
    {
        Satir? tiklanan = null;
        // The callback gets the clicked row object; the second row in input order is the one with
        // amount 10.
        var g = Ciz(p => p.Add(x => x.OnRowClick, (Satir s) => tiklanan = s));
        g.FindAll("tr.calsalor-data-row")[1].Click();
        Assert.Equal("Ayvaz", tiklanan?.Ad);

        // A separate render with no items puts the EmptyText parameter into the empty cell.
        var bos = Render<CalsalorGrid<Satir>>(p => p.Add(x => x.Items, Array.Empty<Satir>())
            .Add(x => x.Columns, Kolonlar()).Add(x => x.EmptyText, "Kayıt yok"));
        Assert.Equal("Kayıt yok", bos.Find("td.calsalor-empty").TextContent);
    }
}
