/*
 * Renders a numbered list of step buttons inside a nav, then the caller's ChildContent below it.
 * Each step is marked active when its index equals Current, and marked done according to the
 * completion helper. Clicking a step only raises CurrentChanged with that index. The parent must
 * feed the new value back into Current for the highlight to move.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Calsalor.Blazor;

/// <summary>
/// Adım göstergesi: her başlık bir adım; tamamlanan adımlar işaretlenir (bkz. <see cref="CalsalorStepsDurum"/>),
/// bir adıma tıklanınca <see cref="CurrentChanged"/> bildirilir. Etkin adımın içeriği altta çizilir.
/// </summary>
public class CalsalorSteps : ComponentBase
{
    [Parameter] public IReadOnlyList<string> Titles { get; set; } = Array.Empty<string>();
    /// <summary>Etkin adım (0 tabanlı).</summary>
    [Parameter] public int Current { get; set; }
    [Parameter] public EventCallback<int> CurrentChanged { get; set; }
    /// <summary>Adım başına tamamlanma; verilmezse etkin adımdan öncekiler tamamlanmış sayılır.</summary>
    [Parameter] public IReadOnlyList<bool>? Completed { get; set; }
    [Parameter] public string L_StepsAria { get; set; } = "Adımlar";
    /// <summary>Tamamlanan adımın işaretine okunan metin.</summary>
    [Parameter] public string L_DoneAria { get; set; } = "Tamamlandı";
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "nav");
        b.AddAttribute(1, "aria-label", L_StepsAria);
        b.OpenElement(2, "ol");
        b.AddAttribute(3, "class", "calsalor-steps");
        // The number of steps comes from Titles alone. A Current outside 0..Count-1 simply leaves
        // no step active.
        for (var i = 0; i < Titles.Count; i++)
        {
            // The for variable is shared across iterations. Without this copy, every click handler
            // would report Titles.Count.
            var adim = i;
            // The null-forgiving operator only silences the warning; a null Completed is still
            // passed on to the helper.
            var tamam = CalsalorStepsDurum.Tamamlandi(Completed!, i, Current);
            b.OpenElement(4, "li");
            b.AddAttribute(5, "class", "calsalor-steps__item"
                + (i == Current ? " calsalor-steps__item--active" : "")
                + (tamam ? " calsalor-steps__item--done" : ""));
            // The null value drops aria-current on every step except the active one.
            b.AddAttribute(6, "aria-current", i == Current ? "step" : null);
            b.OpenElement(7, "button");
            b.AddAttribute(8, "type", "button");
            b.AddAttribute(9, "class", "calsalor-steps__btn");
            b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CurrentChanged.InvokeAsync(adim)));
            b.OpenElement(11, "span");
            b.AddAttribute(12, "class", "calsalor-steps__no");
            // Done steps show a check mark with a spoken label instead of their number. Other
            // steps show a 1-based number, so index 2 shows "3".
            if (tamam)
            {
                b.AddAttribute(13, "aria-label", L_DoneAria);
                b.AddContent(14, "✓");
            }
            else b.AddContent(15, i + 1);
            b.CloseElement();
            b.OpenElement(16, "span");
            b.AddAttribute(17, "class", "calsalor-steps__title");
            b.AddContent(18, Titles[i]);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        // ChildContent is rendered once after the nav, whatever the active step is. Choosing what
        // to show for that step is up to the caller.
        b.AddContent(19, ChildContent);
    }
}
