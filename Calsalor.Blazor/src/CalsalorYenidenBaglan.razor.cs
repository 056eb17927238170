/*
 * Renders the fixed markup Blazor's reconnection handling looks for, with a message and, where
 * needed, a button for each connection state. Labels come from the parameter or from a
 * culture-based default. They are HTML-encoded because the whole box is written as raw markup. The
 * buttons have no Blazor handlers; each one carries a data-calsalor-reconnect action name instead.
 */
using System.Net;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Calsalor.Blazor;

/// <summary>
/// Blazor devresi koptuğunda görünen yeniden bağlanma paneli. Durumları <c>js/calsalor-reconnect.js</c>
/// <c>components-reconnect-state-changed</c> olayından çizer; metinler <see cref="CalsalorBaglantiEtiketleri"/>'nden.
/// </summary>
public class CalsalorYenidenBaglan : ComponentBase
{
    /// <summary>Metinler; verilmezse arayüz kültürüne göre seçilir.</summary>
    [Parameter] public CalsalorBaglantiEtiketleri? Etiketler { get; set; }

    /// <summary>
    /// Required because AddMarkupContent inserts text unescaped.
    /// </summary>
    private static string H(string s) => WebUtility.HtmlEncode(s);

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Encoding happens before the {0} replacement, so the inserted span stays real markup and
        // only the label text is escaped.
        var e = Etiketler ?? CalsalorBaglantiEtiketleri.KultureGore();
        // {0} yerine Blazor'un geri sayımı yazdığı öğe konur.
        var tekrar = H(e.TekrarDenenecek).Replace("{0}", "<span id=\"components-seconds-to-next-attempt\"></span>");
        b.OpenElement(0, "div");
        // Blazor finds the reconnect element by this fixed id, so it must not change.
        b.AddAttribute(1, "id", "components-reconnect-modal");
        b.AddAttribute(2, "class", "calsalor-reconnect");
        // Added with no value, so it renders as a bare data-nosnippet attribute.
        b.AddAttribute(3, "data-nosnippet");
        // Every state's text and button are rendered together. A paragraph and its button share a
        // state class, such as calsalor-reconnect__basarisiz, so they can be shown or hidden as a
        // pair.
        b.AddMarkupContent(4,
            "<div class=\"calsalor-reconnect__kutu\" role=\"alert\">"
            + $"<p class=\"calsalor-reconnect__baglaniyor\">{H(e.Baglaniyor)}</p>"
            + $"<p class=\"calsalor-reconnect__tekrar\">{tekrar}</p>"
            + $"<p class=\"calsalor-reconnect__basarisiz\">{H(e.Basarisiz)}</p>"
            + $"<button type=\"button\" class=\"btn btn-primary calsalor-reconnect__basarisiz\" data-calsalor-reconnect=\"yeniden\">{H(e.TekrarDene)}</button>"
            + $"<p class=\"calsalor-reconnect__duraklatildi\">{H(e.Duraklatildi)}</p>"
            + $"<button type=\"button\" class=\"btn btn-primary calsalor-reconnect__duraklatildi\" data-calsalor-reconnect=\"devam\">{H(e.DevamEt)}</button>"
            + $"<p class=\"calsalor-reconnect__devamedilemedi\">{H(e.DevamEdilemedi)}</p>"
            + $"<button type=\"button\" class=\"btn btn-primary calsalor-reconnect__devamedilemedi\" data-calsalor-reconnect=\"yenile\">{H(e.Yenile)}</button>"
            + "</div>");
        b.CloseElement();
    }
}
