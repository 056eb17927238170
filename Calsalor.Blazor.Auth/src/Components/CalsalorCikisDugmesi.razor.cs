/*
 * Renders sign-out as a small inline form that posts to the sign-out path. The AntiforgeryToken
 * child writes the antiforgery field inside the form, so the post carries it. The button's tooltip
 * and its visible label both come from the same text key.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace Calsalor.Blazor.Auth.Components;

/// <summary>
/// Çıkış düğmesi: antiforgery jetonlu, <c>cikis</c> ucuna POST eden küçük form.
/// </summary>
public class CalsalorCikisDugmesi : ComponentBase
{
    /// <summary>Düğmenin sınıfı.</summary>
    [Parameter] public string Sinif { get; set; } = "btn btn-sm btn-outline-secondary ms-1";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "form");
        builder.AddAttribute(1, "method", "post");
        builder.AddAttribute(2, "action", CalsalorKimlikYollari.Goreli(CalsalorKimlikYollari.Cikis));
        builder.AddAttribute(3, "class", "d-inline");
        // With data-enhance set to "false", Blazor's enhanced form handling stays off, so the
        // browser sends the form as an ordinary full-page post.
        builder.AddAttribute(4, "data-enhance", "false");
        builder.OpenComponent<AntiforgeryToken>(5);
        builder.CloseComponent();
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "submit");
        builder.AddAttribute(8, "class", Sinif);
        builder.AddAttribute(9, "title", CalsalorKimlikMetinleri.Al("CikisYap"));
        builder.AddAttribute(10, "data-eylem", "cikis");
        builder.AddMarkupContent(11, "<i class=\"bi bi-box-arrow-right\"></i> ");
        builder.AddContent(12, CalsalorKimlikMetinleri.Al("CikisYap"));
        builder.CloseElement();
        builder.CloseElement();
    }
}
