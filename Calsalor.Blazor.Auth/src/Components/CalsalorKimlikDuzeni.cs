/*
 * Wraps each auth page in a shared frame, in this order: a head stylesheet, an optional theme
 * button, a brand header, a card holding the routed page, an optional links and language bar, a
 * footer, and finally the package script. The application name, logo and footer text come from
 * CalsalorKimlikMarkasi, which is given the options and the service provider. Both language links
 * point back to the current page through Donus. The stylesheet and script URLs both carry the
 * assembly version.
 */
using System.Globalization;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Calsalor.Blazor.Auth.Components;

/// <summary>Giriş, şifremi unuttum ve yönetici kaydı ekranlarının paylaşılan çerçevesi.</summary>
public class CalsalorKimlikDuzeni : LayoutComponentBase
{
    private static readonly string Surum = typeof(CalsalorKimlikDuzeni).Assembly.GetName().Version?.ToString(3) ?? "0";

    private string Ad => CalsalorKimlikMarkasi.UygulamaAdi(Secenekler, Hizmetler);
    private string Donus => "/" + Nav.ToBaseRelativePath(Nav.Uri);

    /// <summary>
    /// The monogram is the first letter of the app name after "ERP " and "ADR " are removed, for
    /// example "ERP Calsalor" gives "T"; a blank name gives "E". A name made up only of such a
    /// prefix leaves an empty string, and the [..1] slice would then throw.
    /// </summary>
    private string Monogram =>
        !string.IsNullOrWhiteSpace(Ad)
            ? Ad.Trim().Replace("ERP ", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("ADR ", string.Empty, StringComparison.OrdinalIgnoreCase)[..1].ToUpper(CultureInfo.CurrentCulture)
            : "E";

    /// <summary>
    /// Nav is read only through Donus, to build the return target for the language links.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IServiceProvider Hizmetler { get; set; } = null!;
    [Inject] private CalsalorKimlikSecenekleri Secenekler { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<HeadContent>(0);
        builder.AddAttribute(1, nameof(HeadContent.ChildContent), (RenderFragment)(bas =>
        {
            bas.OpenElement(2, "link");
            bas.AddAttribute(3, "rel", "stylesheet");
            // The _content/Calsalor.Blazor.Auth/ prefix is where static web assets of the
            // Calsalor.Blazor.Auth package are served.
            bas.AddAttribute(4, "href", "_content/Calsalor.Blazor.Auth/calsalor-auth.css?v=" + Surum);
            bas.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "calsalor-auth");
        builder.AddMarkupContent(8, "<div class=\"calsalor-auth__bg\" aria-hidden=\"true\"></div>");

        // The button appears only when TemaDugmesi is set. Its title and aria-label share one
        // text, chosen by CalsalorKimlikMetinleri.Ingilizce.
        if (Secenekler.TemaDugmesi)
        {
            var temaMetni = CalsalorKimlikMetinleri.Ingilizce ? "Toggle theme" : "Temayı değiştir";
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "type", "button");
            builder.AddAttribute(11, "class", "calsalor-auth__tema");
            // A name-only AddAttribute renders the attribute with no value, serving purely as a
            // marker on the button.
            builder.AddAttribute(12, "data-calsalor-tema-degistir");
            builder.AddAttribute(13, "title", temaMetni);
            builder.AddAttribute(14, "aria-label", temaMetni);
            builder.AddMarkupContent(15, "<svg class=\"calsalor-auth__ikon calsalor-auth__ikon--gunes\" viewBox=\"0 0 24 24\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"4.5\"></circle><path d=\"M12 2v2.5M12 19.5V22M4.2 4.2l1.8 1.8M18 18l1.8 1.8M2 12h2.5M19.5 12H22M4.2 19.8 6 18M18 6l1.8-1.8\"></path></svg>\n");
            builder.AddMarkupContent(16, "<svg class=\"calsalor-auth__ikon calsalor-auth__ikon--ay\" viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M20.5 14.6A8.5 8.5 0 0 1 9.4 3.5a8.5 8.5 0 1 0 11.1 11.1Z\"></path></svg>");
            builder.CloseElement();
        }

        builder.OpenElement(17, "main");
        builder.AddAttribute(18, "class", "calsalor-auth__main");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "calsalor-auth__marka");
        // A null or blank logo URL falls back to the monogram span. LogoUrl is called a second
        // time to fill src.
        if (!string.IsNullOrWhiteSpace(CalsalorKimlikMarkasi.LogoUrl(Secenekler, Hizmetler)))
        {
            builder.OpenElement(21, "img");
            builder.AddAttribute(22, "class", "calsalor-auth__logo");
            builder.AddAttribute(23, "src", CalsalorKimlikMarkasi.LogoUrl(Secenekler, Hizmetler));
            // A name-only alt renders an empty alt text, so assistive technology skips the logo
            // while the product name follows as text.
            builder.AddAttribute(24, "alt");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "calsalor-auth__monogram");
            builder.AddAttribute(27, "aria-hidden", "true");
            builder.AddContent(28, Monogram);
            builder.CloseElement();
        }
        builder.OpenElement(29, "div");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "calsalor-auth__urun");
        builder.AddContent(32, CalsalorKimlikMarkasi.UygulamaAdi(Secenekler, Hizmetler));
        builder.CloseElement();
        // The subtitle div is emitted only for a non-blank YerelAltBaslik, so an empty option
        // leaves no empty element.
        if (!string.IsNullOrWhiteSpace(Secenekler.YerelAltBaslik))
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "calsalor-auth__altbaslik");
            builder.AddContent(35, Secenekler.YerelAltBaslik);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(37, "section");
        builder.AddAttribute(38, "class", "calsalor-auth__kart");
        // Body is the routed page's own content, for example the sign-in form, placed inside the
        // card section.
        builder.AddContent(39, Body);
        builder.CloseElement();

        // The nav renders when there is at least one link or a language-switch URL. With neither,
        // nothing is emitted.
        if (Secenekler.Baglantilar.Count > 0 || Secenekler.DilDegistirUrl != null)
        {
            builder.OpenElement(40, "nav");
            builder.AddAttribute(41, "class", "calsalor-auth__baglantilar");
            builder.AddAttribute(42, "data-testid", "kimlik-baglantilari");
            builder.AddAttribute(43, "aria-label", CalsalorKimlikMetinleri.Ingilizce ? "Links" : "Bağlantılar");
            foreach (var baglanti in Secenekler.Baglantilar)
            {
                builder.OpenElement(44, "a");
                builder.AddAttribute(45, "href", baglanti.Url);
                builder.AddContent(46, baglanti.YerelMetin);
                builder.CloseElement();
            }
            if (Secenekler.DilDegistirUrl != null)
            {
                builder.OpenElement(47, "span");
                builder.AddAttribute(48, "class", "calsalor-auth__dil");
                builder.AddAttribute(49, "data-testid", "dil-secimi");
                builder.OpenElement(50, "a");
                builder.AddAttribute(51, "href", Secenekler.DilBaglantisi("tr-TR", Donus));
                builder.AddAttribute(52, "lang", "tr");
                // aria-current "true" marks the active language. A null value makes Blazor omit
                // the attribute, so exactly one of the two links carries it.
                builder.AddAttribute(53, "aria-current", CalsalorKimlikMetinleri.Ingilizce ? null : "true");
                builder.AddMarkupContent(54, "Türkçe");
                builder.CloseElement();
                // The newline between the two links gives them a whitespace gap in inline layout.
                builder.AddMarkupContent(55, "\n");
                builder.OpenElement(56, "a");
                builder.AddAttribute(57, "href", Secenekler.DilBaglantisi("en-US", Donus));
                builder.AddAttribute(58, "lang", "en");
                builder.AddAttribute(59, "aria-current", CalsalorKimlikMetinleri.Ingilizce ? "true" : null);
                builder.AddContent(60, "English");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(61, "footer");
        builder.AddAttribute(62, "class", "calsalor-auth__alt");
        builder.AddAttribute(63, "data-testid", "kunye");
        builder.AddContent(64, CalsalorKimlikMarkasi.Kunye(Secenekler, Hizmetler));
        builder.CloseElement();

        // The first close ends main and the second ends the outer calsalor-auth div, so the script
        // sits after the whole frame.
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(66, "script");
        builder.AddAttribute(67, "src", "_content/Calsalor.Blazor.Auth/calsalor-auth.js?v=" + Surum);
        builder.CloseElement();
    }
}
