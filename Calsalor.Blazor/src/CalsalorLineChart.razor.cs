/*
 * Draws a chronological series of points as an inline SVG line chart inside a figure, and renders
 * nothing when the list is null or empty. The values go to CalsalorChartGeometry, which returns
 * scaled points for a fixed 320×120 viewBox, the value range and a palette colour. Drawing order
 * is grid lines, then an optional target line, then an optional filled area, then the polyline,
 * then one circle per point with a tooltip. A figcaption below the SVG shows the labels of the
 * points whose indices EksenSiralari picks.
 */
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Calsalor.Blazor;

/// <summary>
/// SVG çizgi grafik — KÜTÜPHANEDE PLOTLY.JS YOK:
/// render noktaları bileşen <b>parametresi</b> olarak gelir.
/// </summary>
public class CalsalorLineChart : ComponentBase
{
    /// <summary>
    /// The plot area inside the padding is W - 2*Pad by H - 2*Pad, which is 308 by 108 units.
    /// </summary>
    private const int W = 320; private const int H = 120; private const int Pad = 6;

    /// <summary>Çizgi noktaları (kronolojik).</summary>
    [Parameter] public IReadOnlyList<CalsalorGrafikNokta>? Noktalar { get; set; }

    /// <summary>Altına dolgu.</summary>
    [Parameter] public bool Alan { get; set; }

    /// <summary>Hedef/eşik — verilirse ve değer aralığındaysa yatay dashed çizgi (ör. %70).</summary>
    [Parameter] public double? Hedef { get; set; }

    /// <summary>Paletten renk sırası.</summary>
    [Parameter] public int RenkSirasi { get; set; }

    /// <summary>Değer→dize biçimi (tooltip'te) — null → <c>N0</c>.</summary>
    [Parameter] public Func<double, string>? Bicim { get; set; }

    /// <summary>Bağlam etiketi (erişilebilirlik).</summary>
    [Parameter] public string? AriaEtiket { get; set; }

    /// <summary>
    /// The fallback also applies when a supplied Bicim returns null; with N0, 1234.5 becomes
    /// "1,235" under an en-US culture.
    /// </summary>
    private string Bicimle(double v) => Bicim?.Invoke(v) ?? v.ToString("N0", CultureInfo.CurrentCulture);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var noktalar = Noktalar;
        // An empty series emits no figure at all, so the aria-label and caption are absent too.
        if (noktalar == null || noktalar.Count == 0)
        {
            return;
        }

        var degerler = noktalar.Select(n => n.Deger).ToList();
        var pts = CalsalorChartGeometry.SeriesToPoints(degerler, Pad, Pad, W - 2 * Pad, H - 2 * Pad, Alan);
        // Aralik gets the same values and Alan flag as SeriesToPoints, and min and max then bound
        // and scale the target line.
        var (min, max) = CalsalorChartGeometry.Aralik(degerler, Alan);
        var renk = CalsalorChartGeometry.Renk(RenkSirasi);

        builder.OpenElement(0, "figure");
        builder.AddAttribute(1, "class", "calsalor-chart calsalor-chart--line");
        builder.AddAttribute(2, "role", "img");
        builder.AddAttribute(3, "aria-label", AriaEtiket);

        builder.OpenElement(4, "svg");
        builder.AddAttribute(5, "viewBox", "0 0 " + W.ToString() + " " + H.ToString());
        builder.AddAttribute(6, "preserveAspectRatio", "none");
        builder.AddAttribute(7, "class", "calsalor-chart__svg");
        builder.AddAttribute(8, "focusable", "false");

        for (var satir = 0; satir <= 3; satir++)
        {
            // Four lines at satir 0 to 3 split the 108-unit plot height into three bands, at y =
            // 6, 42, 78 and 114.
            var y = CalsalorChartGeometry.F(Pad + satir * (H - 2 * Pad) / 3d);
            builder.OpenElement(9, "line");
            builder.AddAttribute(10, "class", "calsalor-chart__grid");
            builder.AddAttribute(11, "x1", Pad);
            builder.AddAttribute(12, "x2", W - Pad);
            builder.AddAttribute(13, "y1", y);
            builder.AddAttribute(14, "y2", y);
            builder.CloseElement();
        }

        // A target outside [min, max] is skipped rather than clamped to an edge.
        if (Hedef is double hedef && hedef >= min && hedef <= max)
        {
            // H - Pad and Pad are the bottom and top of the plot area (114 and 6), so larger
            // values sit higher on screen.
            var hedefY = CalsalorChartGeometry.F(CalsalorChartGeometry.Scale(hedef, min, max, H - Pad, Pad));
            builder.OpenElement(15, "line");
            builder.AddAttribute(16, "class", "calsalor-chart__hedef");
            builder.AddAttribute(17, "x1", Pad);
            builder.AddAttribute(18, "x2", W - Pad);
            builder.AddAttribute(19, "y1", hedefY);
            builder.AddAttribute(20, "y2", hedefY);
            builder.OpenElement(21, "title");
            builder.AddContent(22, Bicimle(hedef));
            builder.CloseElement();
            builder.CloseElement();
        }

        if (Alan)
        {
            builder.OpenElement(23, "polygon");
            builder.AddAttribute(24, "class", "calsalor-chart__alan");
            builder.AddAttribute(25, "style", "fill:" + renk);
            // The polygon is closed down to the baseline H - Pad so the fill reaches the bottom of
            // the plot area.
            builder.AddAttribute(26, "points", CalsalorChartGeometry.AreaPolygon(pts, H - Pad));
            builder.CloseElement();
        }

        builder.OpenElement(27, "polyline");
        builder.AddAttribute(28, "class", "calsalor-chart__cizgi");
        builder.AddAttribute(29, "style", "stroke:" + renk);
        builder.AddAttribute(30, "points", CalsalorChartGeometry.ToPolylinePoints(pts));
        // The line keeps a constant width even though preserveAspectRatio none stretches the SVG
        // unevenly.
        builder.AddAttribute(31, "vector-effect", "non-scaling-stroke");
        builder.CloseElement();

        // pts[i] is paired with noktalar[i], so this relies on the points list holding one point
        // per value, in the same order.
        for (var i = 0; i < pts.Count; i++)
        {
            builder.OpenElement(32, "circle");
            builder.AddAttribute(33, "class", "calsalor-chart__nokta");
            builder.AddAttribute(34, "style", "fill:" + renk);
            builder.AddAttribute(35, "cx", CalsalorChartGeometry.F(pts[i].X));
            builder.AddAttribute(36, "cy", CalsalorChartGeometry.F(pts[i].Y));
            builder.AddAttribute(37, "r", "2.4");
            builder.OpenElement(38, "title");
            builder.AddContent(39, noktalar[i].Etiket);
            builder.AddContent(40, ": ");
            builder.AddContent(41, Bicimle(noktalar[i].Deger));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(42, "\n");

        builder.OpenElement(43, "figcaption");
        builder.AddAttribute(44, "class", "calsalor-chart__eksen");
        // Each index returned here is used directly into noktalar, so it must be below
        // noktalar.Count.
        foreach (var sira in CalsalorChartGeometry.EksenSiralari(noktalar.Count))
        {
            builder.OpenElement(45, "span");
            builder.AddContent(46, noktalar[sira].Etiket);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
