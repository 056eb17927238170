/*
 * Renders the authorized page at /yenilikler. It sets the browser tab title from localized strings
 * and draws a heading block whose subtitle ends with SurumBilgisi.Kunye. Below that, a section
 * shows release notes as HTML that is built once and reused for every render.
 */
using BorcTakip.App.Altyapi;
using BorcTakip.App.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace BorcTakip.App.Components.Pages;

/// <summary>
/// "Neler değişti?" — sürüm notlarını (<see cref="SurumNotlari"/>) markdown'dan
/// HTML'e çevrilmiş olarak çizer.
/// </summary>
[Authorize]
[Route("/yenilikler")]
public class Yenilikler : ComponentBase
{
    /// <summary>
    /// Injected before rendering; supplies the localized tab title, heading and subtitle text.
    /// </summary>
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;

    /// <summary>
    /// Static, so it is computed once, when the class is first used, and shared by every user and
    /// render instead of being rebuilt per request.
    /// </summary>
    private static readonly string _html =
        SurumNotlari.Html(SurumNotlari.Markdown());

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sekme başlığı: uygulama adı · sayfa başlığı
        builder.OpenComponent<PageTitle>(0);
        // Sequence numbers inside the fragment must stay fixed literals so Blazor's diffing can
        // match each call between renders.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(baslik =>
        {
            baslik.AddContent(2, L["App.Ad"].Value);
            baslik.AddMarkupContent(3, " · ");
            baslik.AddContent(4, L["Yenilikler.Baslik"].Value);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n\r\n");

        // Sayfa başı
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "calsalor-page-head");
        builder.OpenElement(8, "div");

        builder.OpenElement(9, "h1");
        builder.AddAttribute(10, "class", "calsalor-page-title");
        builder.AddMarkupContent(11, "<i class=\"bi bi-stars me-2 text-secondary\"></i>");
        builder.AddContent(12, L["Yenilikler.Baslik"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n        ");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "calsalor-page-sub");
        builder.AddContent(16, L["Yenilikler.Alt"].Value);
        builder.AddMarkupContent(17, " · ");
        builder.AddContent(18, SurumBilgisi.Kunye);
        builder.CloseElement();

        // Closes the inner div first, then the calsalor-page-head div opened at sequence 6.
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\r\n");

        // Sürüm notları
        builder.OpenElement(20, "section");
        builder.AddAttribute(21, "class", "calsalor-card ajan-kart bt-yenilikler");
        builder.AddAttribute(22, "data-testid", "yenilikler");
        // MarkupString inserts the text as raw markup without HTML-encoding it, so the tags in
        // _html become real elements.
        builder.AddContent(23, new MarkupString(_html));
        builder.CloseElement();
    }
}
