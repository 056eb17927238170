/*
 * Renders an authorized page at /gecmis. It sets the browser title from the localized app name and
 * navigation label, draws the shared page header with a localized title and subtitle, and hosts
 * AjanCalismaGecmisi inside the dock container. The page itself holds no state and makes no data
 * calls.
 */
using BorcTakip.App.Resources;
using Erp.Ajan.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

#pragma warning disable CA1505

namespace BorcTakip.App.Components.Pages;

/// <summary>
/// Raporların "Çalışma Geçmişi" ekranı.
/// </summary>
[Authorize]
[Route("/gecmis")]
public class Gecmis : ComponentBase
{
    /// <summary>
    /// The localizer is the only injected service, used for the title, header and subtitle text.
    /// </summary>
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the document title from its child content, here the app name and the page
        // label joined by a middle dot.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b =>
        {
            b.AddContent(2, L["App.Ad"].Value);
            b.AddMarkupContent(3, " · ");
            b.AddContent(4, L["Nav.Gecmis"].Value);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n\r\n");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "calsalor-dock");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "calsalor-page-head");
        builder.OpenElement(10, "div");
        builder.OpenElement(11, "h1");
        builder.AddAttribute(12, "class", "calsalor-page-title");
        builder.AddMarkupContent(13, "<i class=\"bi bi-clock-history me-2 text-secondary\"></i>");
        builder.AddContent(14, L["Gecmis.Baslik"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n            ");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "calsalor-page-sub");
        builder.AddContent(18, L["Gecmis.Alt"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(19, "\r\n    ");
        // No parameters are passed, so whatever history appears is decided entirely inside that
        // component.
        builder.OpenComponent<AjanCalismaGecmisi>(20);
        builder.CloseComponent();

        // Closes the dock div opened at sequence 6; every Open call must be matched in order, or
        // the render tree becomes malformed.
        builder.CloseElement();
    }
}
