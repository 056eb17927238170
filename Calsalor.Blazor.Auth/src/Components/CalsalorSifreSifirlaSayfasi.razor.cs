/*
 * Renders the anonymous page that a reset link opens. During initialization, the token from the t
 * query is checked once through JetonGecerliMiAsync, and the stored answer picks one of two
 * bodies. An invalid token gets a JetonGecersiz message and, when forgotten-password is enabled, a
 * link to request a new one. A valid token gets a form that posts the token back in a hidden field
 * along with newPassword and confirmPassword. The back-to-sign-in link follows either body.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;

namespace Calsalor.Blazor.Auth.Components;

/// <summary>
/// Sıfırlama bağlantısının sayfası. Jeton önce geçerliliği için sorgulanır ki geçersizse
/// uyarı ile birlikte yeni isteme bağlantısı verilsin.
/// </summary>
[AllowAnonymous]
[ExcludeFromInteractiveRouting]
[Layout(typeof(CalsalorKimlikDuzeni))]
[Route("/sifre-sifirla")]
public class CalsalorSifreSifirlaSayfasi : ComponentBase
{
    /// <summary>
    /// This is the raw t query value, used both for the validity check and as the hidden token
    /// field. When t is absent it is null and is passed to JetonGecerliMiAsync as such.
    /// </summary>
    [SupplyParameterFromQuery(Name = "t")]
    public string? T { get; set; }

    [SupplyParameterFromQuery(Name = "h")]
    public string? H { get; set; }

    /// <summary>
    /// Starts false and is assigned only from JetonGecerliMiAsync's result; nothing here checks the
    /// token again after initialization.
    /// </summary>
    private bool _gecerli;

    protected override async Task OnInitializedAsync()
        => _gecerli = await Servis.JetonGecerliMiAsync(T);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(baslik =>
        {
            baslik.AddContent(2, CalsalorKimlikMetinleri.Al("SifirlaBaslik"));
            baslik.AddMarkupContent(3, " · ");
            baslik.AddContent(4, CalsalorKimlikMarkasi.UygulamaAdi(Secenekler, Hizmetler));
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n\r\n");

        builder.OpenElement(6, "h1");
        builder.AddAttribute(7, "class", "calsalor-auth__baslik");
        builder.AddContent(8, CalsalorKimlikMetinleri.Al("SifirlaBaslik"));
        builder.CloseElement();

        // An invalid token shows the fixed JetonGecersiz key and ignores the h query.
        if (!_gecerli)
        {
            builder.OpenComponent<CalsalorKimlikMesaj>(9);
            builder.AddComponentParameter(10, "H", CalsalorKimlikHata.JetonGecersiz);
            builder.CloseComponent();
            // The new-link button appears only when SifremiUnuttumAcikMi is true. When it is
            // false, the forgotten-password page shows only the YoneticiyeBasvurun text and no
            // request form.
            if (Servis.SifremiUnuttumAcikMi)
            {
                builder.OpenElement(11, "a");
                builder.AddAttribute(12, "class", "calsalor-auth__dugme calsalor-auth__dugme--ikincil");
                builder.AddAttribute(13, "href", CalsalorKimlikYollari.Goreli("/sifremi-unuttum"));
                builder.AddContent(14, CalsalorKimlikMetinleri.Al("YeniBaglantiIste"));
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(15, "p");
            builder.AddAttribute(16, "class", "calsalor-auth__aciklama");
            builder.AddContent(17, CalsalorKimlikMetinleri.Al("SifirlaAciklama"));
            builder.CloseElement();
            builder.AddMarkupContent(18, "\r\n    ");

            // Only the valid branch shows the message named by the h query.
            builder.OpenComponent<CalsalorKimlikMesaj>(19);
            builder.AddComponentParameter(20, "H", H);
            builder.CloseComponent();

            builder.OpenElement(21, "form");
            builder.AddAttribute(22, "method", "post");
            builder.AddAttribute(23, "action", CalsalorKimlikYollari.Goreli("/sifre-sifirla"));
            builder.AddAttribute(24, "class", "calsalor-auth__form");
            builder.AddAttribute(25, "data-testid", "sifirla-formu");
            builder.AddAttribute(26, "data-enhance", "false");
            builder.OpenComponent<AntiforgeryToken>(27);
            builder.CloseComponent();
            builder.AddMarkupContent(28, "\r\n        ");

            // The hidden field posts T under the name token, so the submission carries the same
            // token that was checked here. Without it, the post would have no token field.
            builder.OpenElement(29, "input");
            builder.AddAttribute(30, "type", "hidden");
            builder.AddAttribute(31, "name", "token");
            builder.AddAttribute(32, "value", T);
            builder.CloseElement();
            builder.AddMarkupContent(33, "\r\n        ");

            // This page has no current-password field, so the new-password field takes Odak and
            // the page's single autofocus.
            builder.OpenComponent<CalsalorParolaAlani>(34);
            builder.AddComponentParameter(35, "Id", "calsalor-yeni");
            builder.AddComponentParameter(36, "Ad", "newPassword");
            builder.AddComponentParameter(37, "Etiket", CalsalorKimlikMetinleri.Al("YeniParola"));
            builder.AddComponentParameter(38, "Otomatik", "new-password");
            builder.AddComponentParameter(39, "Odak", true);
            builder.AddComponentParameter(40, "EnAz", (int?)Secenekler.ParolaEnAzUzunluk);
            builder.CloseComponent();
            builder.AddMarkupContent(41, "\r\n        ");

            builder.OpenComponent<CalsalorParolaAlani>(42);
            builder.AddComponentParameter(43, "Id", "calsalor-yeni2");
            builder.AddComponentParameter(44, "Ad", "confirmPassword");
            builder.AddComponentParameter(45, "Etiket", CalsalorKimlikMetinleri.Al("YeniParolaTekrar"));
            builder.AddComponentParameter(46, "Otomatik", "new-password");
            builder.AddComponentParameter(47, "EnAz", (int?)Secenekler.ParolaEnAzUzunluk);
            builder.CloseComponent();
            builder.AddMarkupContent(48, "\r\n        ");

            builder.OpenElement(49, "p");
            builder.AddAttribute(50, "class", "calsalor-auth__ipucu");
            // The hint gets the same ParolaEnAzUzunluk value that both fields receive as
            // minlength.
            builder.AddContent(51, CalsalorKimlikMetinleri.Bicim("ParolaKurallari", new object[] { Secenekler.ParolaEnAzUzunluk }));
            builder.CloseElement();
            builder.AddMarkupContent(52, "\r\n        ");

            // data-eylem here is parola-kaydet, distinct from parola-degistir on the change page,
            // so the two submit buttons can be told apart.
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "type", "submit");
            builder.AddAttribute(55, "class", "calsalor-auth__dugme");
            builder.AddAttribute(56, "data-eylem", "parola-kaydet");
            builder.AddContent(57, CalsalorKimlikMetinleri.Al("ParolayiKaydet"));
            builder.CloseElement();
            builder.CloseElement();
        }

        // This link sits outside both branches, so sign-in is reachable whether or not the token
        // was valid.
        builder.OpenElement(58, "a");
        builder.AddAttribute(59, "class", "calsalor-auth__geri");
        builder.AddAttribute(60, "href", CalsalorKimlikYollari.Goreli("/giris"));
        builder.AddMarkupContent(61, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M15 18l-6-6 6-6\"></path></svg>");
        builder.AddContent(62, CalsalorKimlikMetinleri.Al("GeriGiris"));
        builder.CloseElement();
    }

    [Inject] private IServiceProvider Hizmetler { get; set; } = default!;
    [Inject] private CalsalorKimlikSecenekleri Secenekler { get; set; } = default!;
    /// <summary>
    /// Servis supplies both the token check and the SifremiUnuttumAcikMi flag for the new-link
    /// button.
    /// </summary>
    [Inject] private CalsalorKimlikServisi Servis { get; set; } = default!;
}
