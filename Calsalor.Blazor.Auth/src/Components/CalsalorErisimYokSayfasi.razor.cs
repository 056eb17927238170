/*
 * Shows an access-denied page to a signed-in user who lacks rights to the requested page. It is
 * open to anonymous requests and excluded from interactive routing, so it renders statically on
 * the server with the request's HttpContext. It reads that context to name the current user. The
 * page title joins the heading text with the application name. Two links lead home or back to
 * sign-in to use a different account.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace Calsalor.Blazor.Auth.Components;

/// <summary>
/// Erişim-yok ekranı: oturum açık ama sayfaya yetki yok (çerezin AccessDeniedPath'i).
/// </summary>
[AllowAnonymous]
[Layout(typeof(CalsalorKimlikDuzeni))]
[Route(CalsalorKimlikYollari.ErisimYok)]
[ExcludeFromInteractiveRouting]
public class CalsalorErisimYokSayfasi : ComponentBase
{
    /// <summary>
    /// This is cascaded only during static server rendering and is null otherwise; the user line
    /// below is then skipped.
    /// </summary>
    [CascadingParameter] public HttpContext? HttpContext { get; set; }
    [Inject] private IServiceProvider Hizmetler { get; set; } = null!;
    [Inject] private CalsalorKimlikSecenekleri Secenekler { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, nameof(PageTitle.ChildContent), (RenderFragment)(baslik =>
        {
            baslik.AddContent(2, CalsalorKimlikMetinleri.Al("ErisimYokBaslik"));
            baslik.AddMarkupContent(3, " · ");
            baslik.AddContent(4, CalsalorKimlikMarkasi.UygulamaAdi(Secenekler, Hizmetler));
        }));
        builder.CloseComponent();

        builder.OpenElement(5, "h1");
        builder.AddAttribute(6, "class", "calsalor-auth__baslik");
        builder.AddContent(7, CalsalorKimlikMetinleri.Al("ErisimYokBaslik"));
        builder.CloseElement();

        builder.OpenElement(8, "p");
        builder.AddAttribute(9, "class", "calsalor-auth__aciklama");
        builder.AddContent(10, CalsalorKimlikMetinleri.Al("ErisimYokAciklama"));
        builder.CloseElement();

        // The name line appears only for a non-empty identity name. A null context, a null
        // identity, a null name or an empty name each skips it.
        if (HttpContext?.User.Identity?.Name is { Length: > 0 } ad)
        {
            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "calsalor-auth__ipucu");
            builder.AddContent(13, CalsalorKimlikMetinleri.Bicim("ErisimYokKullanici", ad));
            builder.CloseElement();
        }

        builder.OpenElement(14, "a");
        builder.AddAttribute(15, "class", "calsalor-auth__dugme");
        builder.AddAttribute(16, "href", CalsalorKimlikYollari.Goreli(CalsalorKimlikYollari.Ana));
        builder.AddContent(17, CalsalorKimlikMetinleri.Al("AnaSayfa"));
        builder.CloseElement();

        builder.OpenElement(18, "a");
        builder.AddAttribute(19, "class", "calsalor-auth__geri");
        // The sign-in link is labelled for switching to a different account rather than for a
        // first sign-in.
        builder.AddAttribute(20, "href", CalsalorKimlikYollari.Goreli(CalsalorKimlikYollari.Giris));
        builder.AddContent(21, CalsalorKimlikMetinleri.Al("FarkliHesap"));
        builder.CloseElement();
    }
}
