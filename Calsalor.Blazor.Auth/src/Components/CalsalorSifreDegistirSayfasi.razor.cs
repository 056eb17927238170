/*
 * Renders the statically routed page where a signed-in user changes their password. It shows a
 * translated heading and description, the message named by the h query, and a form that posts
 * currentPassword, newPassword and confirmPassword with an antiforgery token to the path
 * CalsalorKimlikYollari.Goreli gives for /sifre-degistir. Zorunlu, taken from the zorunlu query or
 * the user's ParolaDegismeli claim, chooses the description and hides the cancel link. The minimum
 * length from the injected options feeds both the inputs and the rules hint.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authorization;

namespace Calsalor.Blazor.Auth.Components;

/// <summary>
/// Parola değiştirme sayfası. Değişim zorunluysa (<c>zorunlu=1</c> ya da
/// <see cref="CalsalorClaim.ParolaDegismeli"/> claim'i) vazgeç bağlantısı gösterilmez.
/// </summary>
[Authorize]
[ExcludeFromInteractiveRouting]
[Layout(typeof(CalsalorKimlikDuzeni))]
[Route("/sifre-degistir")]
public class CalsalorSifreDegistirSayfasi : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The browser title is the DegistirBaslik text, a middle dot, and the application name
        // that CalsalorKimlikMarkasi.UygulamaAdi builds from the options and the service provider.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(baslik =>
        {
            baslik.AddContent(2, CalsalorKimlikMetinleri.Al("DegistirBaslik"));
            baslik.AddMarkupContent(3, " · ");
            baslik.AddContent(4, CalsalorKimlikMarkasi.UygulamaAdi(Secenekler, Hizmetler));
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n\r\n");

        builder.OpenElement(6, "h1");
        builder.AddAttribute(7, "class", "calsalor-auth__baslik");
        builder.AddContent(8, CalsalorKimlikMetinleri.Al("DegistirBaslik"));
        builder.CloseElement();
        builder.AddMarkupContent(9, "\r\n");

        builder.OpenElement(10, "p");
        builder.AddAttribute(11, "class", "calsalor-auth__aciklama");
        // A forced change shows DegistirZorunlu instead of DegistirAciklama, so the text matches
        // the missing cancel link.
        builder.AddContent(12, CalsalorKimlikMetinleri.Al(Zorunlu ? "DegistirZorunlu" : "DegistirAciklama"));
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n\r\n");

        builder.OpenComponent<CalsalorKimlikMesaj>(14);
        builder.AddComponentParameter(15, "H", H);
        builder.CloseComponent();
        builder.AddMarkupContent(16, "\r\n\r\n");

        builder.OpenElement(17, "form");
        builder.AddAttribute(18, "method", "post");
        builder.AddAttribute(19, "action", CalsalorKimlikYollari.Goreli("/sifre-degistir"));
        builder.AddAttribute(20, "class", "calsalor-auth__form");
        builder.AddAttribute(21, "data-testid", "degistir-formu");
        builder.AddAttribute(22, "data-enhance", "false");
        // AntiforgeryToken writes the hidden antiforgery field, so a post handler that validates
        // antiforgery can accept this form's submission.
        builder.OpenComponent<AntiforgeryToken>(23);
        builder.CloseComponent();
        builder.AddMarkupContent(24, "\r\n    ");

        // Only the current-password field sets Odak, which keeps a single autofocus on the page.
        // It leaves EnAz unset, so the old password gets no minlength, and it keeps the default
        // current-password autocomplete.
        builder.OpenComponent<CalsalorParolaAlani>(25);
        builder.AddComponentParameter(26, "Id", "calsalor-mevcut");
        builder.AddComponentParameter(27, "Ad", "currentPassword");
        builder.AddComponentParameter(28, "Etiket", CalsalorKimlikMetinleri.Al("MevcutParola"));
        builder.AddComponentParameter(29, "Odak", true);
        builder.CloseComponent();
        builder.AddMarkupContent(30, "\r\n    ");

        // The new and confirmation fields both use new-password autocomplete and ParolaEnAzUzunluk
        // as minlength. Their distinct Ids keep each label and show button tied to its own box.
        builder.OpenComponent<CalsalorParolaAlani>(31);
        builder.AddComponentParameter(32, "Id", "calsalor-yeni");
        builder.AddComponentParameter(33, "Ad", "newPassword");
        builder.AddComponentParameter(34, "Etiket", CalsalorKimlikMetinleri.Al("YeniParola"));
        builder.AddComponentParameter(35, "Otomatik", "new-password");
        builder.AddComponentParameter(36, "EnAz", (int?)Secenekler.ParolaEnAzUzunluk);
        builder.CloseComponent();
        builder.AddMarkupContent(37, "\r\n    ");

        builder.OpenComponent<CalsalorParolaAlani>(38);
        builder.AddComponentParameter(39, "Id", "calsalor-yeni2");
        builder.AddComponentParameter(40, "Ad", "confirmPassword");
        builder.AddComponentParameter(41, "Etiket", CalsalorKimlikMetinleri.Al("YeniParolaTekrar"));
        builder.AddComponentParameter(42, "Otomatik", "new-password");
        builder.AddComponentParameter(43, "EnAz", (int?)Secenekler.ParolaEnAzUzunluk);
        builder.CloseComponent();
        builder.AddMarkupContent(44, "\r\n    ");

        builder.OpenElement(45, "p");
        builder.AddAttribute(46, "class", "calsalor-auth__ipucu");
        // Bicim fills ParolaKurallari with the minimum length as its only argument. With
        // ParolaEnAzUzunluk set to 8, the hint receives 8, matching the minlength on the two new
        // fields.
        builder.AddContent(47, CalsalorKimlikMetinleri.Bicim("ParolaKurallari", new object[] { Secenekler.ParolaEnAzUzunluk }));
        builder.CloseElement();
        builder.AddMarkupContent(48, "\r\n    ");

        builder.OpenElement(49, "button");
        builder.AddAttribute(50, "type", "submit");
        builder.AddAttribute(51, "class", "calsalor-auth__dugme");
        builder.AddAttribute(52, "data-eylem", "parola-degistir");
        builder.AddContent(53, CalsalorKimlikMetinleri.Al("ParolayiKaydet"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(54, "\r\n\r\n");

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "calsalor-auth__satir calsalor-auth__satir--alt");
        // The cancel link is rendered only for a voluntary change. The sign-out button after it is
        // rendered either way, so a forced user can still leave.
        if (!Zorunlu)
        {
            builder.OpenElement(57, "a");
            builder.AddAttribute(58, "class", "calsalor-auth__geri");
            builder.AddAttribute(59, "href", CalsalorKimlikYollari.Goreli("/"));
            builder.AddMarkupContent(60, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M15 18l-6-6 6-6\"></path></svg>");
            builder.AddContent(61, CalsalorKimlikMetinleri.Al("Vazgec"));
            builder.CloseElement();
        }
        builder.OpenComponent<CalsalorCikisDugmesi>(62);
        builder.AddComponentParameter(63, "Sinif", "calsalor-auth__baglanti calsalor-auth__baglanti--dugme");
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Read only by Zorunlu. When no HttpContext is cascaded, the claim check counts as false.
    /// </summary>
    [CascadingParameter]
    public HttpContext? HttpContext { get; set; }

    [SupplyParameterFromQuery(Name = "h")]
    public string? H { get; set; }

    [SupplyParameterFromQuery(Name = "zorunlu")]
    public int? ZorunluQ { get; set; }

    /// <summary>
    /// True when the query has zorunlu=1 or the user holds ParolaDegismeli with value "1". For
    /// example, ?zorunlu=0 with that claim is still forced, while zorunlu=2 without the claim is
    /// not.
    /// </summary>
    private bool Zorunlu => ZorunluQ == 1
        || (HttpContext?.User.HasClaim(CalsalorClaim.ParolaDegismeli, "1") ?? false);

    /// <summary>
    /// Hizmetler is used only to build the application name for the title. Secenekler also supplies
    /// the minimum password length.
    /// </summary>
    [Inject] private IServiceProvider Hizmetler { get; set; } = default!;
    [Inject] private CalsalorKimlikSecenekleri Secenekler { get; set; } = default!;
}
