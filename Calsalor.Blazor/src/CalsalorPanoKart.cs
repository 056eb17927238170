/*
 * Renders a dashboard card as a section with a header and a body. The header holds the title, an
 * optional subtitle and the Arac tool fragment. The body is chosen by Durum: a loading skeleton
 * with screen-reader text, an empty-state message, an error alert with an optional retry button,
 * or ChildContent for any other state. Message texts come from BosMesaji and HataMesaji when
 * given, otherwise from Etiketler, which falls back to the default labels. Genislik becomes a
 * class modifier suffix, so the stylesheet decides how wide the card is.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Calsalor.Blazor;

/// <summary>
/// Pano kartı: başlık, alt başlık ve araç alanı ile yükleniyor, boş ve hata
/// durumlarını gösteren bir gövde. Hazır durumda <see cref="ChildContent"/> çizilir.
/// </summary>
public class CalsalorPanoKart : ComponentBase
{
    [Parameter, EditorRequired] public string Baslik { get; set; } = "";
    [Parameter] public string? AltBaslik { get; set; }
    [Parameter] public CalsalorPanoDurum Durum { get; set; } = CalsalorPanoDurum.Hazir;
    [Parameter] public string? BosMesaji { get; set; }
    [Parameter] public string? HataMesaji { get; set; }
    /// <summary>Verilirse hata durumunda tekrar dene düğmesi gösterilir.</summary>
    [Parameter] public EventCallback OnTekrar { get; set; }
    [Parameter] public RenderFragment? Arac { get; set; }
    /// <summary>
    /// Appended directly to the class name, so 2 produces "calsalor-pano__kart--2"; the value is
    /// not range-checked.
    /// </summary>
    [Parameter] public int Genislik { get; set; } = 1;
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public CalsalorGrafikEtiketleri? Etiketler { get; set; }
    /// <summary>
    /// A null Etiketler falls back to Varsayilan, so the label lookups below always have an object
    /// to read from.
    /// </summary>
    private CalsalorGrafikEtiketleri E => Etiketler ?? CalsalorGrafikEtiketleri.Varsayilan;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "calsalor-dash-card calsalor-pano__kart calsalor-pano__kart--" + Genislik);
        // Signals to assistive technology that the card is loading only in the Yukleniyor state.
        __builder.AddAttribute(2, "aria-busy", Durum == CalsalorPanoDurum.Yukleniyor ? "true" : "false");

        __builder.OpenElement(3, "header");
        __builder.AddAttribute(4, "class", "calsalor-dash-card__bas");
        __builder.OpenElement(5, "h2");
        __builder.AddAttribute(6, "class", "calsalor-dash-card__baslik");
        __builder.AddContent(7, Baslik);
        __builder.CloseElement();
        // Only null omits the subtitle; an empty string still renders an empty span.
        if (AltBaslik is not null)
        {
            __builder.OpenElement(8, "span");
            __builder.AddAttribute(9, "class", "calsalor-dash-card__alt");
            __builder.AddContent(10, AltBaslik);
            __builder.CloseElement();
        }
        __builder.AddContent(11, Arac);
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\n    ");

        __builder.OpenElement(13, "div");
        __builder.AddAttribute(14, "class", "calsalor-dash-card__govde");
        // The default branch covers Hazir and any other enum value, so ChildContent is shown
        // unless the card is loading, empty or in error.
        switch (Durum)
        {
            case CalsalorPanoDurum.Yukleniyor:
                __builder.OpenElement(15, "div");
                __builder.AddAttribute(16, "class", "calsalor-skel calsalor-skel--grafik");
                // The skeleton is a status region whose only text is the visually hidden loading
                // label read by screen readers.
                __builder.AddAttribute(17, "role", "status");
                __builder.OpenElement(18, "span");
                __builder.AddAttribute(19, "class", "calsalor-sr-only");
                __builder.AddContent(20, E.Yukleniyor);
                __builder.CloseElement();
                __builder.CloseElement();
                break;
            case CalsalorPanoDurum.Bos:
                __builder.OpenElement(21, "div");
                __builder.AddAttribute(22, "class", "calsalor-dash-card__bos");
                __builder.AddMarkupContent(23, "<i class=\"bi bi-inbox\" aria-hidden=\"true\"></i>");
                __builder.OpenElement(24, "span");
                // BosMesaji overrides the label text; when it is null the label set's VeriYok text
                // is shown.
                __builder.AddContent(25, BosMesaji ?? E.VeriYok);
                __builder.CloseElement();
                __builder.CloseElement();
                break;
            case CalsalorPanoDurum.Hata:
                __builder.OpenElement(26, "div");
                __builder.AddAttribute(27, "class", "calsalor-dash-card__hata");
                // The error block uses role alert so screen readers announce it when it appears.
                __builder.AddAttribute(28, "role", "alert");
                __builder.AddMarkupContent(29, "<i class=\"bi bi-exclamation-circle\" aria-hidden=\"true\"></i>\n                    ");
                __builder.OpenElement(30, "span");
                __builder.AddContent(31, HataMesaji ?? E.Hata);
                __builder.CloseElement();
                // The retry button appears only when the parent bound OnTekrar, so an error card
                // without a handler shows just the message.
                if (OnTekrar.HasDelegate)
                {
                    __builder.OpenElement(32, "button");
                    __builder.AddAttribute(33, "type", "button");
                    __builder.AddAttribute(34, "class", "calsalor-btn calsalor-btn--sm");
                    __builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnTekrar));
                    __builder.AddContent(36, E.TekrarDene);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                break;
            default:
                __builder.AddContent(37, ChildContent);
                break;
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
