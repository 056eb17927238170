/*
 * Renders the second sign-in step for a ticket taken from the "t" query value. When Biletler
 * cannot decode the ticket, the page shows only the invalid-token error and the way back.
 * Otherwise it shows a form that posts the same ticket and the typed code to "/giris/dogrula". The
 * "h" value carries error codes into the shared message box, and the back link to "/giris" is
 * rendered in both cases.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Calsalor.Blazor.Auth.Components;

/// <summary>
/// Parolası doğru hesabın aldığı doğrulama kodunu girdiği ekran. Hesap doğrudan
/// buraya gelmez; sayfa yalnızca çözülebilen bir bilet taşır.
/// </summary>
[AllowAnonymous]
[Layout(typeof(CalsalorKimlikDuzeni))]
[Route("/giris/dogrula")]
[ExcludeFromInteractiveRouting]
public class CalsalorIkinciAdimSayfasi : ComponentBase
{
    /// <summary>
    /// T is only checked here and is otherwise echoed unchanged into the hidden form field.
    /// </summary>
    [SupplyParameterFromQuery(Name = "t")] public string? T { get; set; }
    [SupplyParameterFromQuery(Name = "h")] public string? H { get; set; }
    [Inject] private IServiceProvider Hizmetler { get; set; } = null!;
    [Inject] private CalsalorKimlikSecenekleri Secenekler { get; set; } = null!;
    [Inject] private CalsalorIkinciAdimBileti Biletler { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, nameof(PageTitle.ChildContent), (RenderFragment)(baslik =>
        {
            baslik.AddContent(2, CalsalorKimlikMetinleri.Al("IkinciAdimBaslik"));
            baslik.AddMarkupContent(3, " · ");
            baslik.AddContent(4, CalsalorKimlikMarkasi.UygulamaAdi(Secenekler, Hizmetler));
        }));
        builder.CloseComponent();

        builder.OpenElement(6, "h1");
        builder.AddAttribute(7, "class", "calsalor-auth__baslik");
        builder.AddContent(8, CalsalorKimlikMetinleri.Al("IkinciAdimBaslik"));
        builder.CloseElement();

        // Only whether the ticket decodes matters here; the decoded value itself is discarded. A
        // missing t, or one that Coz rejects, takes the error branch.
        if (!Biletler.Coz(T).HasValue)
        {
            // The fixed code JetonGecersiz is shown instead of any h value, so errors passed in
            // the query are not displayed when the ticket is unusable.
            builder.OpenComponent<CalsalorKimlikMesaj>(9);
            builder.AddComponentParameter(10, nameof(CalsalorKimlikMesaj.H), "JetonGecersiz");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "calsalor-auth__aciklama");
            builder.AddContent(13, CalsalorKimlikMetinleri.Al("IkinciAdimAciklama"));
            builder.CloseElement();

            // This message box has its own sequence number, separate from the one in the error
            // branch, because the two sit in different branches of the same render.
            builder.OpenComponent<CalsalorKimlikMesaj>(15);
            builder.AddComponentParameter(16, nameof(CalsalorKimlikMesaj.H), H);
            builder.CloseComponent();

            builder.OpenElement(17, "form");
            builder.AddAttribute(18, "method", "post");
            builder.AddAttribute(19, "action", CalsalorKimlikYollari.Goreli("/giris/dogrula"));
            builder.AddAttribute(20, "class", "calsalor-auth__form");
            builder.AddAttribute(21, "data-testid", "ikinci-adim-formu");
            builder.AddAttribute(22, "data-enhance", "false");
            builder.OpenComponent<AntiforgeryToken>(23);
            builder.CloseComponent();

            // The ticket makes a round trip in the post body, since the form action carries no
            // query string.
            builder.OpenElement(25, "input");
            builder.AddAttribute(26, "type", "hidden");
            builder.AddAttribute(27, "name", "t");
            builder.AddAttribute(28, "value", T);
            builder.CloseElement();

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "calsalor-auth__alan");
            builder.OpenElement(32, "label");
            builder.AddAttribute(33, "class", "calsalor-auth__etiket");
            builder.AddAttribute(34, "for", "calsalor-kod");
            builder.AddContent(35, CalsalorKimlikMetinleri.Al("DogrulamaKodu"));
            builder.CloseElement();
            // The code field is raw markup. It accepts up to 16 characters, and inputmode "text"
            // allows letters as well as digits. autocomplete "one-time-code" lets browsers offer a
            // received code.
            builder.AddMarkupContent(36, "<input id=\"calsalor-kod\" name=\"code\" class=\"calsalor-auth__girdi\" autocomplete=\"one-time-code\" inputmode=\"text\" maxlength=\"16\" autocapitalize=\"none\" spellcheck=\"false\" required autofocus>");
            builder.CloseElement();

            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "type", "submit");
            builder.AddAttribute(40, "class", "calsalor-auth__dugme");
            builder.AddAttribute(41, "data-eylem", "dogrula");
            builder.AddContent(42, CalsalorKimlikMetinleri.Al("Dogrula"));
            builder.CloseElement();
            builder.CloseElement();
        }

        // The back link is outside the if, so a user with an invalid ticket can still return to
        // the sign-in page.
        builder.OpenElement(43, "a");
        builder.AddAttribute(44, "class", "calsalor-auth__geri");
        builder.AddAttribute(45, "href", CalsalorKimlikYollari.Goreli("/giris"));
        builder.AddMarkupContent(46, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M15 18l-6-6 6-6\"></path></svg>");
        builder.AddContent(47, CalsalorKimlikMetinleri.Al("GeriGiris"));
        builder.CloseElement();
    }
}
