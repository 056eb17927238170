/*
 * Draws a bar chart as an inline SVG inside a figure. CalsalorChartGeometry turns the point values
 * into bar rectangles, and each bar is mapped back to its point by index for its colour, tooltip
 * and selection. Nothing is rendered for a null or empty list. When OnSec has a handler, bars
 * become focusable buttons that report their point on a click or a selection key; otherwise they
 * are plain shapes with a title.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Calsalor.Blazor;

/// <summary>
/// <c>CalsalorBarChart</c> — çubuk grafiği.
/// Ölçek ve çizim mantığı <see cref="CalsalorChartGeometry"/>'de.
///
/// <para>
/// Nokta yoksa hiçbir şey çizilmez. Her çubuğun <c>&lt;title&gt;</c>'ı etiket ve değeri taşır;
/// negatif değerler ayrı renkle çizilir.
/// </para>
/// <para>
/// <c>OnSec</c> verilirse çubuklar tıklanır ve klavyeyle seçilir; grafik o zaman <c>group</c> rolündedir.
/// </para>
/// </summary>
public class CalsalorBarChart : ComponentBase
{
    [Parameter] public IReadOnlyList<CalsalorGrafikNokta>? Noktalar { get; set; }
    /// <summary>Çubukların renk sırası (negatif değerler hariç).</summary>
    [Parameter] public int RenkSirasi { get; set; }
    /// <summary>Gösterim biçimi — <c>null</c> ise <c>N0</c>.</summary>
    [Parameter] public Func<double, string>? Bicim { get; set; }
    [Parameter] public string? AriaEtiket { get; set; }
    [Parameter] public EventCallback<CalsalorGrafikNokta> OnSec { get; set; }

    /// <summary>
    /// Fixed viewBox size and padding: the plot area passed to Bars starts at (6, 6) and is 308 by
    /// 108, which leaves 6 units on every side of 320 by 120.
    /// </summary>
    private const int W = 320, H = 120, Pad = 6;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        var nok = Noktalar;
        if (nok is not { Count: > 0 }) return;

        var cubuklar = CalsalorChartGeometry.Bars(
            nok.Select(n => n.Deger).ToList(), Pad, Pad, W - 12, H - 12, 0.25);

        b.OpenElement(0, "figure");
        b.AddAttribute(1, "class", "calsalor-chart calsalor-chart--bar");
        b.AddAttribute(2, "role", OnSec.HasDelegate ? "group" : "img");   // tıklanır grafik group
        b.AddAttribute(3, "aria-label", AriaEtiket);

        b.OpenElement(4, "svg");
        b.AddAttribute(5, "viewBox", $"0 0 {W} {H}");
        b.AddAttribute(6, "preserveAspectRatio", "none");
        b.AddAttribute(7, "class", "calsalor-chart__svg");
        b.AddAttribute(8, "focusable", "false");

        // Four horizontal grid lines split the plot height into thirds at y = 6 + g × 36, that is
        // 6, 42, 78 and 114.
        for (int g = 0; g <= 3; g++)
        {
            var gy = CalsalorChartGeometry.F(Pad + g * (H - 12) / 3.0);
            b.OpenElement(9, "line");
            b.AddAttribute(10, "class", "calsalor-chart__grid");
            b.AddAttribute(11, "x1", Pad); b.AddAttribute(12, "x2", W - Pad);
            b.AddAttribute(13, "y1", gy); b.AddAttribute(14, "y2", gy);
            b.CloseElement();
        }

        foreach (var c in cubuklar)
        {
            // Bars carry the index of their source point, so label, value and colour come from the
            // matching entry.
            var n = nok[c.Index];
            if (OnSec.HasDelegate)
            {
                b.OpenElement(15, "rect");
                b.AddAttribute(16, "class", "calsalor-chart__cubuk calsalor-chart__cubuk--tik");
                // Negative values always use colour slot 3, whatever RenkSirasi is.
                b.AddAttribute(17, "style", "fill:" + CalsalorChartGeometry.Renk(n.Deger < 0 ? 3 : RenkSirasi));
                b.AddAttribute(18, "x", CalsalorChartGeometry.F(c.X)); b.AddAttribute(19, "y", CalsalorChartGeometry.F(c.Y));
                b.AddAttribute(20, "width", CalsalorChartGeometry.F(c.W));
                b.AddAttribute(21, "height", CalsalorChartGeometry.F(Math.Max(c.H, .5)));   // sıfır yükseklikli çubuk görünür kalsın
                b.AddAttribute(22, "rx", "1.5");
                b.AddAttribute(23, "tabindex", "0");
                b.AddAttribute(24, "role", "button");
                // The accessible name repeats the label and formatted value that the title also
                // shows.
                b.AddAttribute(25, "aria-label", $"{n.Etiket}: {Bicimle(n.Deger)}");
                b.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSec.InvokeAsync(n)));
                // Only keys accepted by SecimTusu select the bar; other keys fall through
                // untouched.
                b.AddAttribute(27, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => Tus(e, n)));
                b.OpenElement(28, "title"); b.AddContent(29, n.Etiket); b.AddContent(30, ": "); b.AddContent(31, Bicimle(n.Deger)); b.CloseElement();
                b.CloseElement();
            }
            else
            {
                b.OpenElement(32, "rect");
                b.AddAttribute(33, "class", "calsalor-chart__cubuk");
                b.AddAttribute(34, "style", "fill:" + CalsalorChartGeometry.Renk(n.Deger < 0 ? 3 : RenkSirasi));
                b.AddAttribute(35, "x", CalsalorChartGeometry.F(c.X)); b.AddAttribute(36, "y", CalsalorChartGeometry.F(c.Y));
                b.AddAttribute(37, "width", CalsalorChartGeometry.F(c.W));
                // Same half-unit minimum height as the interactive branch.
                b.AddAttribute(38, "height", CalsalorChartGeometry.F(Math.Max(c.H, .5)));
                b.AddAttribute(39, "rx", "1.5");
                b.OpenElement(40, "title"); b.AddContent(41, n.Etiket); b.AddContent(42, ": "); b.AddContent(43, Bicimle(n.Deger)); b.CloseElement();
                b.CloseElement();
            }
        }
        b.CloseElement();   // svg

        // Eksen etiketleri
        b.AddMarkupContent(44, "\r\n        ");
        b.OpenElement(45, "figcaption");
        b.AddAttribute(46, "class", "calsalor-chart__eksen");
        // EksenSiralari chooses from the point count which indices get an axis label, and each
        // index is used directly on Noktalar.
        foreach (var sira in CalsalorChartGeometry.EksenSiralari(Noktalar.Count))
        {
            b.OpenElement(47, "span");
            b.AddContent(48, Noktalar[sira].Etiket);
            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();   // figure
    }

    /// <summary>
    /// Without Bicim, values use N0 in the current culture, with group separators and no decimals,
    /// so 1234.6 shows as 1,235 under an English culture.
    /// </summary>
    private string Bicimle(double v) => Bicim?.Invoke(v) ?? v.ToString("N0");

    /// <summary>
    /// Returns the selection callback's task for a selection key, and a completed task for any
    /// other key.
    /// </summary>
    private Task Tus(KeyboardEventArgs e, CalsalorGrafikNokta n) =>
        CalsalorChartGeometry.SecimTusu(e.Key) ? OnSec.InvokeAsync(n) : Task.CompletedTask;
}
