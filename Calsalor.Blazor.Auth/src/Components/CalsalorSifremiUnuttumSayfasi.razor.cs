/*
 * Renders the anonymous page for requesting a reset link, choosing one of three bodies in order.
 * When the service reports the feature off, only the administrator-contact text appears. Otherwise
 * b=gonderildi shows a success status whose wording depends on the c query. Failing both, a form
 * asks for a username or e-mail under the name identity and offers one submit button per enabled
 * channel. The buttons share the name kanal with values eposta and whatsapp, so the post carries
 * the channel of the pressed button. A back-to-sign-in link follows every body.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;

namespace Calsalor.Blazor.Auth.Components;

/// <summary>
/// Sıfırlama bağlantısı isteme sayfası. Kanal <c>eposta</c> ya da <c>whatsapp</c>;
/// açık olmayan kanalın düğmesi listelenmez. Durum sorgudan gelir (<c>b=gonderildi</c>);
/// <c>c=whatsapp</c> ise gönderildi iletisi WhatsApp'a göre seçilir.
/// </summary>
[AllowAnonymous]
[ExcludeFromInteractiveRouting]
[Layout(typeof(CalsalorKimlikDuzeni))]
[Route("/sifremi-unuttum")]
public class CalsalorSifremiUnuttumSayfasi : ComponentBase
{
    /// <summary>
    /// Envelope icon markup shared by the success message and the e-mail button.
    /// </summary>
    private const string ZarfIkonu =
        "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M3.5 6.5h17v11h-17z\"></path><path d=\"m3.5 7 8.5 6.5L20.5 7\"></path></svg>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(baslik =>
        {
            baslik.AddContent(2, CalsalorKimlikMetinleri.Al("UnuttumBaslik"));
            baslik.AddMarkupContent(3, " · ");
            baslik.AddContent(4, CalsalorKimlikMarkasi.UygulamaAdi(Secenekler, Hizmetler));
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n\r\n");

        builder.OpenElement(6, "h1");
        builder.AddAttribute(7, "class", "calsalor-auth__baslik");
        builder.AddContent(8, CalsalorKimlikMetinleri.Al("UnuttumBaslik"));
        builder.CloseElement();

        // The feature check comes first, so a b=gonderildi query cannot show the success message
        // while forgotten-password is off.
        if (!Servis.SifremiUnuttumAcikMi)
        {
            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "class", "calsalor-auth__aciklama");
            builder.AddContent(11, CalsalorKimlikMetinleri.Al("YoneticiyeBasvurun"));
            builder.CloseElement();
        }
        else if (B == "gonderildi")
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "calsalor-auth__mesaj calsalor-auth__mesaj--basari");
            builder.AddAttribute(14, "role", "status");
            builder.AddAttribute(15, "data-testid", "unuttum-gonderildi");
            builder.AddMarkupContent(16, ZarfIkonu + "\r\n        ");
            builder.OpenElement(17, "span");
            // Only c exactly equal to whatsapp picks the WhatsApp wording; any other or missing c
            // gives the e-mail text.
            builder.AddContent(18, CalsalorKimlikMetinleri.Al(C == "whatsapp" ? "UnuttumGonderildiWhatsApp" : "UnuttumGonderildi"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(19, "p");
            builder.AddAttribute(20, "class", "calsalor-auth__aciklama");
            builder.AddContent(21, CalsalorKimlikMetinleri.Al("UnuttumAciklama"));
            builder.CloseElement();
            builder.AddMarkupContent(22, "\r\n    ");

            // The message named by the h query is shown only in the form branch.
            builder.OpenComponent<CalsalorKimlikMesaj>(23);
            builder.AddComponentParameter(24, "H", H);
            builder.CloseComponent();

            builder.OpenElement(25, "form");
            builder.AddAttribute(26, "method", "post");
            builder.AddAttribute(27, "action", CalsalorKimlikYollari.Goreli("/sifremi-unuttum"));
            builder.AddAttribute(28, "class", "calsalor-auth__form");
            builder.AddAttribute(29, "data-testid", "unuttum-formu");
            builder.AddAttribute(30, "data-enhance", "false");
            builder.OpenComponent<AntiforgeryToken>(31);
            builder.CloseComponent();
            builder.AddMarkupContent(32, "\r\n        ");

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "calsalor-auth__alan");
            builder.OpenElement(35, "label");
            builder.AddAttribute(36, "class", "calsalor-auth__etiket");
            builder.AddAttribute(37, "for", "calsalor-kimlik");
            builder.AddContent(38, CalsalorKimlikMetinleri.Al("KullaniciAdiVeyaEposta"));
            builder.CloseElement();
            // The input is raw markup, so its id calsalor-kimlik must be kept in step with the
            // label's for attribute by hand. The value is posted under the name identity.
            builder.AddMarkupContent(39,
                "\r\n            <input id=\"calsalor-kimlik\" name=\"identity\" class=\"calsalor-auth__girdi\" autocomplete=\"username\" autocapitalize=\"none\" spellcheck=\"false\" required autofocus>");
            builder.CloseElement();
            builder.AddMarkupContent(40, "\r\n        ");

            // Each channel button is rendered only when its flag is on. With both flags false,
            // this group renders empty.
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "calsalor-auth__kanallar");
            builder.AddAttribute(43, "role", "group");
            builder.AddAttribute(44, "aria-label", CalsalorKimlikMetinleri.Al("KanalSecin"));
            // When WhatsApp is also open, the e-mail button says EpostayaGonder to tell the two
            // apart; on its own it uses the generic BaglantiGonder.
            if (Servis.EpostaKanaliAcik)
            {
                builder.OpenElement(45, "button");
                builder.AddAttribute(46, "type", "submit");
                builder.AddAttribute(47, "name", "kanal");
                builder.AddAttribute(48, "value", "eposta");
                builder.AddAttribute(49, "class", "calsalor-auth__dugme");
                builder.AddAttribute(50, "data-eylem", "baglanti-gonder");
                builder.AddAttribute(51, "data-kanal", "eposta");
                builder.AddMarkupContent(52, ZarfIkonu + "\r\n                    ");
                builder.AddContent(53, CalsalorKimlikMetinleri.Al(Servis.WhatsAppKanaliAcik ? "EpostayaGonder" : "BaglantiGonder"));
                builder.CloseElement();
            }
            // Both buttons are submit buttons named kanal, so the browser sends only the value of
            // the one that was clicked.
            if (Servis.WhatsAppKanaliAcik)
            {
                builder.OpenElement(54, "button");
                builder.AddAttribute(55, "type", "submit");
                builder.AddAttribute(56, "name", "kanal");
                builder.AddAttribute(57, "value", "whatsapp");
                // The WhatsApp button gets the secondary style only when the e-mail button is also
                // shown. A lone WhatsApp button keeps just the primary class.
                builder.AddAttribute(58, "class", "calsalor-auth__dugme " + (Servis.EpostaKanaliAcik ? "calsalor-auth__dugme--ikincil" : ""));
                builder.AddAttribute(59, "data-eylem", "baglanti-gonder");
                builder.AddAttribute(60, "data-kanal", "whatsapp");
                builder.AddMarkupContent(61,
                    "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M4 20l1.3-3.9A8 8 0 1 1 8 18.8z\"></path><path d=\"M9 9.5c0 3 2.5 5.5 5.5 5.5l1-1.5-2-1-1 1c-1-.5-1.5-1-2-2l1-1-1-2z\"></path></svg>\r\n                    ");
                builder.AddContent(62, CalsalorKimlikMetinleri.Al("WhatsAppaGonder"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(63, "\r\n        ");

            // KanalIpucu is rendered below the buttons whatever mix of channels is open.
            builder.OpenElement(64, "p");
            builder.AddAttribute(65, "class", "calsalor-auth__ipucu");
            builder.AddContent(66, CalsalorKimlikMetinleri.Al("KanalIpucu"));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Rendered after all three bodies, including the feature-off text.
        builder.OpenElement(67, "a");
        builder.AddAttribute(68, "class", "calsalor-auth__geri");
        builder.AddAttribute(69, "href", CalsalorKimlikYollari.Goreli("/giris"));
        builder.AddMarkupContent(70, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M15 18l-6-6 6-6\"></path></svg>");
        builder.AddContent(71, CalsalorKimlikMetinleri.Al("GeriGiris"));
        builder.CloseElement();
    }

    /// <summary>
    /// h, b and c come straight from the query string and are null when absent.
    /// </summary>
    [SupplyParameterFromQuery(Name = "h")]
    public string? H { get; set; }

    [SupplyParameterFromQuery(Name = "b")]
    public string? B { get; set; }

    [SupplyParameterFromQuery(Name = "c")]
    public string? C { get; set; }

    [Inject] private IServiceProvider Hizmetler { get; set; } = default!;
    [Inject] private CalsalorKimlikSecenekleri Secenekler { get; set; } = default!;
    /// <summary>
    /// Servis supplies SifremiUnuttumAcikMi and the two channel flags that decide what is rendered.
    /// </summary>
    [Inject] private CalsalorKimlikServisi Servis { get; set; } = default!;
}
