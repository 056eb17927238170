/*
 * Renders the sign-in page as static server-side HTML whose forms post back to "/giris". Query
 * values feed the shared message box, refill the username after a failed attempt, and carry the
 * return address into every form as a hidden field. The options and the service decide which
 * extras appear: either a forgotten-password link or an administrator hint, a sign-up link, and a
 * demo block that holds one separate form per demo account. Each form carries its own antiforgery
 * token, so any one of them can be submitted by itself.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Calsalor.Blazor.Auth.Components;

/// <summary>Özel giriş ekranı.</summary>
[AllowAnonymous]
[Layout(typeof(CalsalorKimlikDuzeni))]
[Route("/giris")]
[ExcludeFromInteractiveRouting]
public class CalsalorGirisSayfasi : ComponentBase
{
    /// <summary>
    /// The query values h, b and k go unchanged to CalsalorKimlikMesaj as error codes, info code and
    /// lockout end; u refills the username after a failed attempt.
    /// </summary>
    [SupplyParameterFromQuery(Name = "h")] public string? H { get; set; }
    [SupplyParameterFromQuery(Name = "b")] public string? B { get; set; }
    [SupplyParameterFromQuery(Name = "k")] public long? K { get; set; }
    [SupplyParameterFromQuery(Name = "u")] public string? U { get; set; }
    /// <summary>
    /// ReturnUrl never reaches the markup directly: in both the main form and the demo forms it
    /// first passes through CalsalorKimlikUzantilari.GuvenliDonus, with an empty fallback.
    /// </summary>
    [SupplyParameterFromQuery(Name = "returnUrl")] public string? ReturnUrl { get; set; }
    /// <summary>
    /// Hizmetler is handed to CalsalorKimlikMarkasi together with the options to resolve the
    /// application name shown in the page title.
    /// </summary>
    [Inject] private IServiceProvider Hizmetler { get; set; } = null!;
    [Inject] private CalsalorKimlikSecenekleri Secenekler { get; set; } = null!;
    [Inject] private CalsalorKimlikServisi Servis { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are constants tied to each call site, and the renderer matches frames by
    /// them when it diffs. Keep them unique and unchanged. The demo loop reuses the same numbers on
    /// every pass, which is the normal pattern for repeated content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The tab title becomes the GirisBaslik text, a middle dot, then the application name.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, nameof(PageTitle.ChildContent), (RenderFragment)(baslik =>
        {
            baslik.AddContent(2, CalsalorKimlikMetinleri.Al("GirisBaslik"));
            baslik.AddMarkupContent(3, " · ");
            baslik.AddContent(4, CalsalorKimlikMarkasi.UygulamaAdi(Secenekler, Hizmetler));
        }));
        builder.CloseComponent();

        builder.OpenElement(6, "h1");
        builder.AddAttribute(7, "class", "calsalor-auth__baslik");
        builder.AddContent(8, CalsalorKimlikMetinleri.Al("GirisBaslik"));
        builder.CloseElement();

        builder.OpenElement(10, "p");
        builder.AddAttribute(11, "class", "calsalor-auth__aciklama");
        builder.AddContent(12, Secenekler.YerelGirisAciklamasi);
        builder.CloseElement();

        // H, B and K pass through unchanged. The box renders nothing when B is blank and H holds
        // no non-empty entries.
        builder.OpenComponent<CalsalorKimlikMesaj>(14);
        builder.AddComponentParameter(15, nameof(CalsalorKimlikMesaj.H), H);
        builder.AddComponentParameter(16, nameof(CalsalorKimlikMesaj.B), B);
        builder.AddComponentParameter(17, nameof(CalsalorKimlikMesaj.K), K);
        builder.CloseComponent();

        // The main form stays open until the CloseElement after the sign-up paragraph, so that
        // paragraph is also inside this form.
        builder.OpenElement(19, "form");
        builder.AddAttribute(20, "method", "post");
        builder.AddAttribute(21, "action", CalsalorKimlikYollari.Goreli("/giris"));
        builder.AddAttribute(22, "class", "calsalor-auth__form");
        builder.AddAttribute(23, "data-testid", "giris-formu");
        builder.AddAttribute(24, "data-enhance", "false");
        // The token field only travels with the form that contains it, which is why each demo form
        // below adds its own.
        builder.OpenComponent<AntiforgeryToken>(25);
        builder.CloseComponent();

        builder.OpenElement(27, "input");
        builder.AddAttribute(28, "type", "hidden");
        builder.AddAttribute(29, "name", "returnUrl");
        // This sends the query's return address in the post body, so it survives the round trip
        // even though the form action carries no query string.
        builder.AddAttribute(30, "value", CalsalorKimlikUzantilari.GuvenliDonus(ReturnUrl, ""));
        builder.CloseElement();

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "calsalor-auth__alan");
        builder.OpenElement(34, "label");
        builder.AddAttribute(35, "class", "calsalor-auth__etiket");
        builder.AddAttribute(36, "for", "calsalor-kullanici");
        builder.AddContent(37, CalsalorKimlikMetinleri.Al("KullaniciAdi"));
        builder.CloseElement();
        builder.OpenElement(39, "input");
        builder.AddAttribute(40, "id", "calsalor-kullanici");
        builder.AddAttribute(41, "name", "username");
        builder.AddAttribute(42, "class", "calsalor-auth__girdi");
        // When U is null, Blazor omits the value attribute and the field starts empty.
        builder.AddAttribute(43, "value", U);
        builder.AddAttribute(44, "autocomplete", "username");
        builder.AddAttribute(45, "autocapitalize", "none");
        builder.AddAttribute(46, "spellcheck", "false");
        builder.AddAttribute(47, "required");
        // The username gets focus only when U is empty. Otherwise the password field receives Odak
        // = true. So after a failed attempt with u=alice, the cursor lands in the password box,
        // and exactly one of the two fields is focused.
        builder.AddAttribute(48, "autofocus", string.IsNullOrEmpty(U));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<CalsalorParolaAlani>(50);
        builder.AddComponentParameter(51, "Id", "calsalor-parola");
        builder.AddComponentParameter(52, "Ad", "password");
        builder.AddComponentParameter(53, "Etiket", CalsalorKimlikMetinleri.Al("Parola"));
        builder.AddComponentParameter(54, "Odak", !string.IsNullOrEmpty(U));
        builder.CloseComponent();

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "calsalor-auth__satir");
        builder.OpenElement(58, "label");
        builder.AddAttribute(59, "class", "calsalor-auth__onay");
        // The checkbox is raw markup. As a plain HTML checkbox without a value, it posts
        // remember=on only when ticked.
        builder.AddMarkupContent(60, "<input type=\"checkbox\" name=\"remember\"> ");
        builder.OpenElement(61, "span");
        builder.AddContent(62, CalsalorKimlikMetinleri.Al("BeniHatirla"));
        builder.CloseElement();
        builder.CloseElement();
        // This test and the one before the hint paragraph use the same flag in opposite ways, so
        // exactly one appears: the forgotten-password link or the advice to contact an
        // administrator.
        if (Servis.SifremiUnuttumAcikMi)
        {
            builder.OpenElement(63, "a");
            builder.AddAttribute(64, "class", "calsalor-auth__baglanti");
            builder.AddAttribute(65, "href", CalsalorKimlikYollari.Goreli("/sifremi-unuttum"));
            builder.AddAttribute(66, "data-testid", "sifremi-unuttum");
            builder.AddContent(67, CalsalorKimlikMetinleri.Al("SifremiUnuttum"));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "type", "submit");
        builder.AddAttribute(71, "class", "calsalor-auth__dugme");
        builder.AddAttribute(72, "data-eylem", "giris");
        builder.AddContent(73, CalsalorKimlikMetinleri.Al("GirisYap"));
        builder.CloseElement();

        if (!Servis.SifremiUnuttumAcikMi)
        {
            builder.OpenElement(74, "p");
            builder.AddAttribute(75, "class", "calsalor-auth__ipucu");
            builder.AddContent(76, CalsalorKimlikMetinleri.Al("YoneticiyeBasvurun"));
            builder.CloseElement();
        }

        // Any non-null GuvenliKayitUrl, even an empty string, matches the pattern and renders the
        // paragraph, with the value used as the link's href as given.
        if (Secenekler.GuvenliKayitUrl is { } kayitUrl)
        {
            builder.OpenElement(77, "p");
            builder.AddAttribute(78, "class", "calsalor-auth__kayit");
            builder.AddAttribute(79, "data-testid", "kayit-baglantisi");
            builder.AddContent(80, CalsalorKimlikMetinleri.Al("HesabinizYokMu"));
            builder.AddContent(81, " ");
            builder.OpenElement(82, "a");
            builder.AddAttribute(83, "class", "calsalor-auth__baglanti");
            builder.AddAttribute(84, "href", kayitUrl);
            builder.AddContent(85, CalsalorKimlikMetinleri.Al("KayitOl"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The demo block opens after the main form has closed, so its buttons never submit the
        // typed username or password.
        if (Secenekler.DemoAcik)
        {
            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "calsalor-auth__ayrac");
            builder.AddContent(88, CalsalorKimlikMetinleri.Al("DemoIleDene"));
            builder.CloseElement();

            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "calsalor-auth__demo");
            builder.AddAttribute(92, "data-testid", "demo-girisleri");
            // Each entry in YerelDemoAmaclari yields its own form and button. An empty list still
            // renders the divider heading and the hint, with no buttons between them.
            foreach (var amac in Secenekler.YerelDemoAmaclari)
            {
                var hesap = amac.Hesap;
                // The role label is DemoYonetici for "demo-admin" in any casing, for example
                // "Demo-Admin", and DemoKullanici for every other account name.
                var rol = CalsalorKimlikMetinleri.Al("demo-admin".Equals(hesap, StringComparison.OrdinalIgnoreCase) ? "DemoYonetici" : "DemoKullanici");

                builder.OpenElement(93, "form");
                builder.AddAttribute(94, "method", "post");
                builder.AddAttribute(95, "action", CalsalorKimlikYollari.Goreli("/giris"));
                builder.AddAttribute(96, "data-enhance", "false");
                builder.OpenComponent<AntiforgeryToken>(97);
                builder.CloseComponent();

                builder.OpenElement(99, "input");
                builder.AddAttribute(100, "type", "hidden");
                builder.AddAttribute(101, "name", "returnUrl");
                builder.AddAttribute(102, "value", CalsalorKimlikUzantilari.GuvenliDonus(ReturnUrl, ""));
                builder.CloseElement();

                builder.OpenElement(104, "input");
                builder.AddAttribute(105, "type", "hidden");
                builder.AddAttribute(106, "name", "username");
                builder.AddAttribute(107, "value", hesap);
                builder.CloseElement();

                builder.OpenElement(109, "input");
                builder.AddAttribute(110, "type", "hidden");
                builder.AddAttribute(111, "name", "password");
                // The account name is posted as both username and password, so the button signs in
                // without any typed input.
                builder.AddAttribute(112, "value", hesap);
                builder.CloseElement();

                builder.OpenElement(114, "button");
                builder.AddAttribute(115, "type", "submit");
                builder.AddAttribute(116, "class", "calsalor-auth__dugme calsalor-auth__dugme--ikincil");
                builder.AddAttribute(117, "data-eylem", "demo-giris");
                // data-demo exposes the account name on the button itself, next to the generic
                // data-eylem value "demo-giris".
                builder.AddAttribute(118, "data-demo", hesap);
                builder.AddMarkupContent(119, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"8\" r=\"3.5\"></circle><path d=\"M5 20a7 7 0 0 1 14 0\"></path></svg>");
                // With a YerelBaslik, the button shows that title above a second line holding
                // YerelAciklama, or the role label when there is no description. Without a title,
                // it shows the role label alone; for example, account "demo-admin" with no title
                // shows the DemoYonetici text.
                if (amac.YerelBaslik is { } demoBaslik)
                {
                    builder.OpenElement(120, "span");
                    builder.AddAttribute(121, "class", "calsalor-auth__demo-metin");
                    builder.OpenElement(122, "span");
                    builder.AddAttribute(123, "class", "calsalor-auth__demo-amac");
                    builder.AddContent(124, demoBaslik);
                    builder.CloseElement();
                    builder.OpenElement(125, "span");
                    builder.AddAttribute(126, "class", "calsalor-auth__demo-rol");
                    builder.AddContent(127, amac.YerelAciklama ?? rol);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.AddContent(128, rol);
                }
                // The first close ends the button and the second ends this demo form, so each loop
                // pass leaves the builder at the demo container level again.
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // The hint follows the whole list of demo forms, inside the DemoAcik branch.
            builder.OpenElement(130, "p");
            builder.AddAttribute(131, "class", "calsalor-auth__ipucu");
            builder.AddContent(132, CalsalorKimlikMetinleri.Al("DemoIpucu"));
            builder.CloseElement();
        }
    }
}
