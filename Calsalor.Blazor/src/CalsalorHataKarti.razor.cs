using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Calsalor.Blazor;

/// <summary>
/// Sayfa düzeyi sunum kabuğu — hata sayfaları (ör. 404),
/// bakımda / kapalı bırakıcı (503) ve route-not-found için. Sol şerit temamızla uyum.
/// <para>Bilinçli olarak <c>CalsalorResult/CalsalorFault</c>'tan bağımsız bir display türüdür —
/// çağıran <c>Kod</c> verip ya da yok sayıp tek hata çerçevesine bağlar. Kod → ikon/ton/ana sayfa
/// önermesi <see cref="CalsalorHataEtiketleri"/>'nden gelir (içerik kütüphanede ASLA sabit değil).</para>
/// </summary>
public class CalsalorHataKarti : ComponentBase
{
    /// <summary>HTTP durum kodu (404/503/500/401/403/409; varsayılan 404).</summary>
    [Parameter] public int Kod { get; set; } = 404;

    /// <summary>Kullanıcıya gösterilecek hata kimliği; boşsa satır yok.</summary>
    [Parameter] public string? Kimlik { get; set; }

    /// <summary>Kod → etiket/ton/ikon/ana-sayfa-önerisi haritası. <c>null</c> → <see cref="CalsalorHataEtiketleri.Varsayilan"/> (EN;
    /// geriye dönük). Çok dilli projede <c>IStringLocalizer&lt;T&gt;</c> ile doldurulup verilir.</summary>
    [Parameter] public CalsalorHataEtiketleri? Etiketler { get; set; }

    /// <summary>"Sonuç bulunamadı" vb. çağıran ek bağlam (slot; ör. bir <c>&lt;CalsalorBos /&gt;</c>).</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Ana sayfa bağlantısı; varsayılan = "/".</summary>
    [Parameter] public string? AnaSayfaHref { get; set; } = "/";

    /// <summary>
    /// Resolved on every access, so swapping Etiketler takes effect on the next render with no
    /// caching; null falls back to the shared default map.
    /// </summary>
    private CalsalorHataEtiketleri E => Etiketler ?? CalsalorHataEtiketleri.Varsayilan;

    /// <summary>
    /// Sequence numbers are fixed literals so the Blazor diff can match elements across renders;
    /// keep each one unique and never reuse one for a different element.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "calsalor-hata d-flex justify-content-center py-5");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card calsalor-hata__kart");
        builder.AddAttribute(4, "role", "alert");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "card-body text-center p-4 p-md-5");

        builder.OpenElement(7, "div");
        // Tone and icon come from static methods on CalsalorHataEtiketleri, not from the
        // per-instance Etiketler, so only text follows localization.
        builder.AddAttribute(8, "class", "calsalor-hata__ikon calsalor-hata__ikon--" + CalsalorHataEtiketleri.Ton(Kod));
        builder.OpenElement(9, "i");
        builder.AddAttribute(10, "class", "bi " + CalsalorHataEtiketleri.Ikon(Kod));
        builder.AddAttribute(11, "aria-hidden", "true");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "calsalor-hata__kod");
        // Invariant culture keeps the status code as plain digits, for example 404, whatever the
        // user's locale.
        builder.AddContent(15, Kod.ToString(CultureInfo.InvariantCulture));
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n");

        builder.OpenElement(17, "h1");
        builder.AddAttribute(18, "class", "h4 fw-semibold mt-2");
        builder.AddContent(19, E.Baslik(Kod));
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n");

        builder.OpenElement(21, "p");
        builder.AddAttribute(22, "class", "text-body-secondary mb-3");
        builder.AddContent(23, E.Mesaj(Kod));
        builder.CloseElement();

        // An empty or null Kimlik omits the whole ID paragraph, so the localized label never shows
        // without a value.
        if (!string.IsNullOrEmpty(Kimlik))
        {
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, "class", "small mb-3");
            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "text-body-secondary");
            builder.AddContent(28, E.Kimlik);
            builder.AddContent(29, ":");
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n");
            builder.OpenElement(31, "code");
            builder.AddAttribute(32, "class", "user-select-all ms-1");
            builder.AddAttribute(33, "data-testid", "hata-kimligi");
            builder.AddContent(34, Kimlik);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Caller content goes between the message and the home link; null adds nothing.
        if (ChildContent != null)
        {
            builder.AddContent(35, ChildContent);
        }

        builder.OpenElement(36, "a");
        builder.AddAttribute(37, "class", "btn btn-primary");
        // A null AnaSayfaHref still renders the anchor, while Blazor leaves out the href
        // attribute.
        builder.AddAttribute(38, "href", AnaSayfaHref);
        builder.AddMarkupContent(39, "<i class=\"bi bi-house me-1\" aria-hidden=\"true\"></i>");
        builder.AddContent(40, E.AnaSayfa);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
