/*
 * Renders an ordered list of labeled horizontal bars for the highest values. Points are sorted by
 * value in descending order and cut to at most EnFazla rows, with at least one row. Each bar's
 * width is its absolute value as a percentage of the largest absolute value among the shown rows.
 * Negative values use color index 3 instead of RenkSirasi. When OnSec is bound, each label becomes
 * a button that reports its point.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Calsalor.Blazor;

/// <summary>
/// Etiketli yatay sıralama çubukları. Noktalar değere göre büyükten küçüğe
/// sıralanır, en fazla <see cref="EnFazla"/> satır gösterilir; çubuk genişliği
/// en büyük mutlak değere oranlanır, negatif değerler ayrı renkte çizilir.
/// </summary>
public class CalsalorRankBars : ComponentBase
{
    [Parameter] public IReadOnlyList<CalsalorGrafikNokta>? Noktalar { get; set; }
    [Parameter] public int EnFazla { get; set; } = 10;
    [Parameter] public int RenkSirasi { get; set; }
    [Parameter] public Func<double, string>? Bicim { get; set; }
    [Parameter] public EventCallback<CalsalorGrafikNokta> OnSec { get; set; }
    [Parameter] public string? AriaEtiket { get; set; }

    /// <summary>
    /// Without a custom formatter, values use "N0" in the current culture; for example, 1234.4
    /// shows as "1,234" in an English culture.
    /// </summary>
    private string Bicimle(double v) => Bicim?.Invoke(v) ?? v.ToString("N0");

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (Noktalar is null || Noktalar.Count == 0) return;

        // The descending sort puts negative values last; an EnFazla of zero or less still shows
        // one row through Math.Max.
        var ilk = Noktalar.OrderByDescending(n => n.Deger).Take(Math.Max(1, EnFazla)).ToList();
        // Computed only over the rows shown. For example, values 50 and -200 give 200, so their
        // bars are 25% and 100% wide.
        var en = ilk.Max(s => Math.Abs(s.Deger));

        __builder.OpenElement(0, "ol");
        __builder.AddAttribute(1, "class", "calsalor-rank");
        __builder.AddAttribute(2, "aria-label", AriaEtiket);
        foreach (var s in ilk)
        {
            // When every shown value is zero, the maximum is 0 and all widths are 0 instead of a
            // division by zero.
            var gen = en <= 0 ? 0 : Math.Abs(s.Deger) / en * 100.0;
            __builder.OpenElement(3, "li");
            __builder.AddAttribute(4, "class", "calsalor-rank__satir");
            if (OnSec.HasDelegate)
            {
                __builder.OpenElement(5, "button");
                __builder.AddAttribute(6, "type", "button");
                __builder.AddAttribute(7, "class", "calsalor-rank__ad calsalor-rank__ad--tik");
                __builder.AddAttribute(8, "title", s.Etiket);
                // foreach gives each iteration its own variable, so each button reports its own
                // point.
                __builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSec.InvokeAsync(s)));
                __builder.AddContent(10, s.Etiket);
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(11, "span");
                __builder.AddAttribute(12, "class", "calsalor-rank__ad");
                __builder.AddAttribute(13, "title", s.Etiket);
                __builder.AddContent(14, s.Etiket);
                __builder.CloseElement();
            }
            __builder.OpenElement(15, "span");
            __builder.AddAttribute(16, "class", "calsalor-rank__deger");
            __builder.AddContent(17, Bicimle(s.Deger));
            __builder.CloseElement();
            __builder.AddMarkupContent(18, "\n                ");
            __builder.OpenElement(19, "span");
            __builder.AddAttribute(20, "class", "calsalor-rank__iz");
            __builder.OpenElement(21, "span");
            __builder.AddAttribute(22, "class", "calsalor-rank__dolgu");
            __builder.AddAttribute(23, "style",
                "width:" + CalsalorChartGeometry.F(gen) + "%;background:" + CalsalorChartGeometry.Renk(s.Deger < 0 ? 3 : RenkSirasi));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
