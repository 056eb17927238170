using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Calsalor.Blazor;

/// <summary>
/// Sığıntı <c>&lt;head&gt;</c> gerecini — simge bağlantısı ile üst-şerit etkin renk
/// geçersiz kılmasını (<see cref="CalsalorMarkaBasiCss"/>) — sayfaya enjekte eder.
/// Etkin marka <see cref="ICalsalorMarkaBaglami"/> üzerinden okunur; yoksa hiçbir şey çizilmez.
/// </summary>
public class CalsalorMarkaBasi : ComponentBase
{
    [Inject] private IServiceProvider Hizmetler { get; set; } = default!;

    /// <summary>
    /// Resolved optionally through the service provider, so the component renders nothing instead
    /// of failing when no brand context is registered.
    /// </summary>
    private CalsalorMarka? Marka
        => (Hizmetler.GetService(typeof(ICalsalorMarkaBaglami)) as ICalsalorMarkaBaglami)?.Aktif;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var marka = Marka;
        if (marka is null) return;
        // A blank or whitespace icon URL emits no link element, leaving the page's default icon in
        // place.
        if (!string.IsNullOrWhiteSpace(marka.FaviconUrl))
        {
            __builder.OpenElement(0, "link");
            __builder.AddAttribute(1, "rel", "icon");
            __builder.AddAttribute(2, "href", marka.FaviconUrl);
            __builder.CloseElement();
        }
        // A null result means there is no colour override, so no style element is written.
        var css = CalsalorMarkaBasiCss.Uret(marka.PrimaryRenk);
        if (css != null)
        {
            __builder.OpenElement(3, "style");
            // Written as raw markup so the CSS is not HTML-encoded; the text must come only from
            // the generator.
            __builder.AddContent(4, (MarkupString)css);
            __builder.CloseElement();
        }
    }
}
