/*
 * Draws a small SVG trend line from Degerler and draws nothing when there are fewer than two
 * values. The geometry helper maps the series into the viewBox, leaving a margin of Pad on each
 * side. It also picks the stroke colour from RenkSirasi.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Calsalor.Blazor;

/// <summary>Küçük eğilim çizgisi (eksensiz); iki değerden az seri çizilmez.</summary>
public class CalsalorSpark : ComponentBase
{
    /// <summary>
    /// The viewBox is 100×24, so the plotted area is 96×20 once Pad is taken off both sides.
    /// </summary>
    private const int W = 100, H = 24, Pad = 2;

    [Parameter] public IReadOnlyList<double>? Degerler { get; set; }
    [Parameter] public int RenkSirasi { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // A null list or one with 0 or 1 value produces no markup at all.
        if (Degerler is not { Count: > 1 } d) return;
        b.OpenElement(0, "svg");
        b.AddAttribute(1, "class", "calsalor-spark");
        b.AddAttribute(2, "viewBox", $"0 0 {W} {H}");
        b.AddAttribute(3, "preserveAspectRatio", "none");
        b.AddAttribute(4, "aria-hidden", "true");
        b.AddAttribute(5, "focusable", "false");
        b.OpenElement(6, "polyline");
        b.AddAttribute(7, "style", "fill:none;stroke:" + CalsalorChartGeometry.Renk(RenkSirasi));
        b.AddAttribute(8, "points", CalsalorChartGeometry.ToPolylinePoints(
            CalsalorChartGeometry.SeriesToPoints(d, Pad, Pad, W - 2 * Pad, H - 2 * Pad, false)));
        // Keeps the line width constant even though preserveAspectRatio none stretches the drawing
        // to the element's size.
        b.AddAttribute(9, "vector-effect", "non-scaling-stroke");
        b.CloseElement();
        b.CloseElement();
    }
}
