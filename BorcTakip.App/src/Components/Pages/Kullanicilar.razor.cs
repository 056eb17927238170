/*
 * Admin-only page that sets the browser title and page header from localized strings, then hosts
 * the user management component. The title joins the app name and the navigation label with a
 * middle dot, the same pattern the other pages use.
 */
using BorcTakip.App.Resources;
using Calsalor.Blazor.Auth.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace BorcTakip.App.Components.Pages;

/// <summary>
/// Kullanıcı Yönetimi sayfası — yalnızca yöneticiler; yönetim bileşenini barındırır.
/// </summary>
[Authorize(Policy = "Admin")]
[Route("/kullanicilar")]
public class Kullanicilar : ComponentBase
{
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(baslik =>
        {
            baslik.AddContent(2, L["App.Ad"]);
            baslik.AddMarkupContent(3, " · ");
            baslik.AddContent(4, L["Nav.Kullanicilar"]);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n\r\n");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "calsalor-page-head");
        builder.OpenElement(8, "div");
        builder.OpenElement(9, "h1");
        builder.AddAttribute(10, "class", "calsalor-page-title");
        builder.AddMarkupContent(11, "<i class=\"bi bi-person-gear me-2 text-secondary\"></i>");
        builder.AddContent(12, L["Nav.Kullanicilar"]);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n        ");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "calsalor-page-sub");
        builder.AddContent(16, L["Kullanici.Alt"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n");

        // The management component gets no parameters or child content from this page. Everything
        // it shows comes from the component itself.
        builder.OpenComponent<CalsalorKullaniciYonetimi>(18);
        builder.CloseComponent();
    }
}
