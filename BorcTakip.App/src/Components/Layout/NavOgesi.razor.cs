/*
 * Renders one drawer navigation item as an li containing a link with an icon, a label and an
 * optional count badge. The active class is recomputed from the current URL on every render.
 * OnInitialized subscribes to location changes to trigger re-renders, and Dispose removes that
 * handler.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace BorcTakip.App.Components.Layout;

/// <summary>
/// Kenar çekmecesi gezinme ögesi. Etkin sınıfını gezinmede kendisi hesaplar.
/// </summary>
public class NavOgesi : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;

    [Parameter] public string Href { get; set; } = "";

    [Parameter] public string Ikon { get; set; } = "";

    [Parameter] public string Metin { get; set; } = "";

    /// <summary>Sayaç rozeti; sıfırsa gösterilmez.</summary>
    [Parameter] public int Rozet { get; set; }

    /// <summary>
    /// Geçerli adresin yolu <see cref="Href"/> ile başlıyorsa etkin sınıfı döndürür.
    /// </summary>
    private string Sinif
    {
        get
        {
            // The path is base-relative with no leading slash and no query string, so
            // "onaylar?x=1" compares as "onaylar"; Href is matched against this form.
            var simdiki = Nav.ToBaseRelativePath(Nav.Uri).Split('?')[0];

            // Kök tam eşleşmeli, yoksa boş önek her adrese uyardı.
            bool uygun = Href == ""
                ? simdiki == ""
                : simdiki.StartsWith(Href, StringComparison.OrdinalIgnoreCase);

            return uygun ? "calsalor-nav-item calsalor-nav-item--active" : "calsalor-nav-item";
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Sequence numbers are fixed constants so the renderer can diff reliably; the badge branch
        // keeps its own numbers 12–15.
        b.OpenElement(0, "li");
        b.AddAttribute(1, "class", Sinif);

        b.OpenElement(2, "a");
        // An empty Href, which means the root item, links to "/".
        b.AddAttribute(3, "href", string.IsNullOrEmpty(Href) ? "/" : Href);
        b.AddAttribute(4, "class", "calsalor-nav-link");
        // A plain string attribute calling a global JavaScript drawer handler, not a Blazor event
        // callback.
        b.AddAttribute(5, "onclick", "calsalorDrawer.onNavClick()");

        b.OpenElement(6, "i");
        b.AddAttribute(7, "class", $"bi {Ikon} calsalor-nav-icon");
        b.CloseElement();

        b.AddMarkupContent(8, " ");

        b.OpenElement(9, "span");
        b.AddAttribute(10, "class", "calsalor-nav-label");
        b.AddContent(11, Metin);
        b.CloseElement();

        // Zero or negative counts render no badge.
        if (Rozet > 0)
        {
            b.OpenElement(12, "span");
            b.AddAttribute(13, "class", "bt-nav-rozet");
            b.AddAttribute(14, "data-testid", $"nav-rozet-{Href}");
            b.AddContent(15, Rozet);
            b.CloseElement();
        }

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Subscribed once per component instance; Dispose must remove the handler.
    /// </summary>
    protected override void OnInitialized() => Nav.LocationChanged += Degisti;

    // Adres değişince etkin sınıf yeniden hesaplansın diye yeniden çizilir.
    private void Degisti(object? s, LocationChangedEventArgs e) => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Without unsubscribing, the navigation manager would keep the disposed component alive and
    /// keep calling its re-render.
    /// </summary>
    public void Dispose() => Nav.LocationChanged -= Degisti;
}
