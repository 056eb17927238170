/*
 * Renders an inline badge made of a dot and a label. Its colour variant comes from a modifier
 * class, and a tooltip is added when a title is given.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Calsalor.Blazor;

/// <summary>Noktalı durum rozeti; <see cref="Modifier"/> rengi seçer (ör. <c>running</c>, <c>stopped</c>, <c>unknown</c>).</summary>
public class CalsalorStatusPill : ComponentBase
{
    [Parameter] public string? Modifier { get; set; }
    [Parameter] public string? Label { get; set; }
    /// <summary>İpucu; boşsa yazılmaz.</summary>
    [Parameter] public string? Title { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "span");
        // A null or blank Modifier falls back to "unknown". For example, "running" gives
        // calsalor-status-pill--running.
        b.AddAttribute(1, "class", "calsalor-status-pill calsalor-status-pill--" + (string.IsNullOrWhiteSpace(Modifier) ? "unknown" : Modifier));
        // Blazor leaves out an attribute whose value is null, so an empty Title produces no title
        // attribute.
        b.AddAttribute(2, "title", string.IsNullOrEmpty(Title) ? null : Title);
        b.AddMarkupContent(3, "<span class=\"calsalor-status-pill__dot\" aria-hidden=\"true\"></span>");
        b.AddContent(4, Label);
        b.CloseElement();
    }
}
