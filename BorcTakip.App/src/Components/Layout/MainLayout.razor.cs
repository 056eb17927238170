/*
 * Builds the application shell by hand with a RenderTreeBuilder: a sidebar menu, a top bar with
 * language, theme and account controls, an optional demo banner, the routed page inside an error
 * boundary, a footer, and shared confirm and toast components. The confirm and toast instances are
 * captured by reference during rendering and passed down to pages as cascading values, so a second
 * render after the first is what gives pages non-null values. On initialization the layout
 * subscribes to navigation changes to refresh the pending-approval badge, and Dispose removes that
 * subscription. The demo banner shows only when a DemoTohumu service is registered; its reset
 * button asks for confirmation, reseeds, then forces a full reload.
 */
using BorcTakip.App.Altyapi;
using BorcTakip.App.Resources;
using BorcTakip.Core.Calisma;
using Calsalor.Blazor;
using Calsalor.Blazor.Auth.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace BorcTakip.App.Components.Layout;

public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Used to resolve DemoTohumu optionally: GetService returns null for an unregistered service,
    /// whereas an [Inject] property would fail when the layout is created.
    /// </summary>
    [Inject] private IServiceProvider Hizmetler { get; set; } = default!;
    [Inject] private AuthenticationStateProvider Auth { get; set; } = default!;
    [Inject] private IKapamaCalismaDeposu Kapamalar { get; set; } = default!;
    [Inject] private ILogger<MainLayout> Log { get; set; } = default!;
    [Inject] private KurulumDurumu Kurulum { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;

    /// <summary>
    /// Both references stay null until the components below are rendered and their reference
    /// captures run.
    /// </summary>
    private CalsalorConfirm? _onay;
    private CalsalorToast? _toast;
    /// <summary>
    /// Captured so the retry button in the error panel can call Recover on this boundary.
    /// </summary>
    private ErrorBoundary? _sinir;
    /// <summary>
    /// Remembers the last exception shown so that later renders of the same error reuse its id
    /// instead of making and logging a new one.
    /// </summary>
    private Exception? _sonHata;
    private string _kimlik = "";
    /// <summary>
    /// Last known count of items awaiting approval; it starts at 0, so the badge shows 0 until the
    /// first refresh completes.
    /// </summary>
    private int _bekleyen;

    // Demo bandı yalnız demo tohumu kayıtlıysa görünür.
    private DemoTohumu? _demo;
    /// <summary>
    /// Null when no reset time has been loaded or loading failed; the banner then leaves out the
    /// timestamp.
    /// </summary>
    private DateTimeOffset? _demoSon;
    /// <summary>
    /// True while a reset runs; the reset button binds its disabled state to it.
    /// </summary>
    private bool _demoMesgul;

    /// <summary>
    /// Each helper uses its own range of sequence numbers (30s, 200s, 300s, 400s, 500s). This keeps
    /// the numbers fixed for each source position, which the render diff relies on.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "calsalor-shell");
        KenarCubugu(b);
        // The inline onclick is a plain HTML attribute handled by page script, not a Blazor event,
        // so it works without a server round trip.
        b.AddMarkupContent(2, "<div class=\"calsalor-scrim\" id=\"calsalorScrim\" onclick=\"calsalorDrawer.closeOverlay()\"></div>");
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "calsalor-main-wrap");
        UstCubuk(b);
        b.OpenElement(5, "main");
        b.AddAttribute(6, "class", "calsalor-content");
        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "calsalor-content__inner");
        // The banner renders only when the demo service was resolved in OnInitializedAsync.
        if (_demo is not null) DemoBandi(b);
        Icerik(b);
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(9, "footer");
        b.AddAttribute(10, "class", "calsalor-footer text-body-secondary small text-center py-2");
        b.AddContent(11, SurumBilgisi.Kunye);
        b.AddMarkupContent(12, " · ");
        b.OpenElement(13, "a");
        b.AddAttribute(14, "class", "link-secondary");
        b.AddAttribute(15, "href", "yenilikler");
        b.AddContent(16, L["Nav.Yenilikler"].Value);
        b.CloseElement();
        b.CloseElement();
        // These two calls close the main wrapper and then the outer shell div, in that order.
        b.CloseElement();
        b.CloseElement();

        // Confirm and toast are rendered after the shell, as its siblings, so they are not nested
        // inside the scrolling content.
        b.OpenComponent<CalsalorConfirm>(17);
        b.AddComponentParameter(18, "L_Confirm", L["Ortak.Onay"].Value);
        b.AddComponentParameter(19, "L_Yes", L["Ortak.Evet"].Value);
        b.AddComponentParameter(20, "L_Cancel", L["Ortak.Vazgec"].Value);
        b.AddComponentReferenceCapture(21, o => _onay = (CalsalorConfirm)o);
        b.CloseComponent();

        b.OpenComponent<CalsalorToast>(22);
        b.AddComponentParameter(23, "L_Close", L["Ortak.Kapat"].Value);
        b.AddComponentReferenceCapture(24, o => _toast = (CalsalorToast)o);
        b.CloseComponent();
    }

    private void KenarCubugu(RenderTreeBuilder b)
    {
        b.OpenElement(30, "aside");
        b.AddAttribute(31, "class", "calsalor-sidebar");
        b.AddAttribute(32, "id", "calsalorSidebar");
        b.OpenElement(33, "div");
        b.AddAttribute(34, "class", "calsalor-sidebar__brand");
        b.AddMarkupContent(35, "<span class=\"calsalor-sidebar__logo\"><i class=\"bi bi-cash-stack fs-5 text-primary\"></i></span>");
        b.OpenElement(36, "span");
        b.AddAttribute(37, "class", "calsalor-sidebar__title");
        b.AddContent(38, L["App.Ad"].Value);
        b.OpenElement(39, "small");
        b.AddAttribute(40, "class", "d-block fw-normal opacity-75");
        b.AddAttribute(41, "style", "font-size:.7rem;line-height:1.1");
        b.AddContent(42, L["App.AltBaslik"].Value);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(43, "nav");
        b.AddAttribute(44, "class", "calsalor-sidebar__nav");
        b.AddAttribute(45, "aria-label", L["Nav.Menu"].Value);
        b.OpenElement(46, "ul");
        b.AddAttribute(47, "class", "calsalor-nav-list");
        // Until setup is complete the menu offers only the setup page; the badge, admin entries
        // and other links are hidden.
        if (!Kurulum.Tamam)
        {
            MenuOgesi(b, 50, "kurulum", "bi-magic", L["Nav.Kurulum"].Value);
        }
        else
        {
            // An empty href points to the app's base path, which serves as the dashboard.
            MenuOgesi(b, 60, "", "bi-speedometer2", L["Nav.Pano"].Value);
            MenuOgesi(b, 70, "tanimlar", "bi-sliders", L["Nav.Tanimlar"].Value);
            MenuOgesi(b, 80, "calismalar", "bi-journal-check", L["Nav.Calismalar"].Value);
            // This is the only item given a badge; _bekleyen is a non-null int, so a count is
            // always passed, 0 included.
            MenuOgesi(b, 90, "onaylar", "bi-hourglass-split", L["Nav.Onaylar"].Value, _bekleyen);
            MenuOgesi(b, 100, "gecmis", "bi-clock-history", L["Nav.Gecmis"].Value);

            // Entries inside this view render only for users who satisfy the "Admin" policy.
            b.OpenComponent<AuthorizeView>(110);
            b.AddComponentParameter(111, "Policy", "Admin");
            b.AddAttribute(112, "ChildContent", (RenderFragment<AuthenticationState>)(_ => b2 =>
            {
                b2.AddMarkupContent(113, "<li class=\"calsalor-nav-divider\"></li>");
                MenuOgesi(b2, 120, "ayarlar", "bi-gear", L["Nav.Ayarlar"].Value);
                MenuOgesi(b2, 130, "kullanicilar", "bi-person-gear", L["Nav.Kullanicilar"].Value);
                MenuOgesi(b2, 140, "kurulum", "bi-magic", L["Nav.Kurulum"].Value);
            }));
            b.CloseComponent();

            b.AddMarkupContent(150, "<li class=\"calsalor-nav-divider\"></li>");
            MenuOgesi(b, 160, "yenilikler", "bi-stars", L["Nav.Yenilikler"].Value);
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Each item uses the sequence numbers sira through sira+4, so callers space their starts by
    /// 10; for example, 90 uses 90 to 94. Rozet is added only when a value is given.
    /// </summary>
    private static void MenuOgesi(RenderTreeBuilder b, int sira, string href, string ikon, string metin, int? rozet = null)
    {
        b.OpenComponent<NavOgesi>(sira);
        b.AddComponentParameter(sira + 1, "Href", href);
        b.AddComponentParameter(sira + 2, "Ikon", ikon);
        b.AddComponentParameter(sira + 3, "Metin", metin);
        if (rozet is not null) b.AddComponentParameter(sira + 4, "Rozet", rozet.Value);
        b.CloseComponent();
    }

    private void UstCubuk(RenderTreeBuilder b)
    {
        b.OpenElement(200, "header");
        b.AddAttribute(201, "class", "calsalor-topbar");
        b.OpenElement(202, "button");
        b.AddAttribute(203, "class", "calsalor-hamburger");
        b.AddAttribute(204, "id", "calsalorHamburger");
        b.AddAttribute(205, "aria-label", L["Nav.MenuAcKapa"].Value);
        // A string onclick is written as a plain HTML attribute that script handles, like the
        // scrim above.
        b.AddAttribute(206, "onclick", "calsalorDrawer.toggle()");
        b.AddMarkupContent(207, "<span class=\"calsalor-hamburger__bar\"></span><span class=\"calsalor-hamburger__bar\"></span><span class=\"calsalor-hamburger__bar\"></span>");
        b.CloseElement();
        b.AddMarkupContent(208, "<div class=\"calsalor-topbar__spacer\"></div>");

        b.OpenElement(209, "div");
        b.AddAttribute(210, "class", "calsalor-topbar__actions");
        b.OpenElement(211, "div");
        b.AddAttribute(212, "class", "calsalor-lang-switch");
        b.OpenElement(213, "a");
        // Each language link goes through the culture endpoint and carries the current relative
        // path, so the user returns to the same page.
        b.AddAttribute(214, "href", DilUrl("tr-TR"));
        b.AddAttribute(215, "class", "calsalor-lang-btn");
        b.AddAttribute(216, "title", "Türkçe");
        b.AddContent(217, "TR");
        b.CloseElement();
        b.AddMarkupContent(218, "<span class=\"calsalor-lang-sep\">|</span>");
        b.OpenElement(219, "a");
        b.AddAttribute(220, "href", DilUrl("en-US"));
        b.AddAttribute(221, "class", "calsalor-lang-btn");
        b.AddAttribute(222, "title", "English");
        b.AddContent(223, "EN");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(224, "button");
        b.AddAttribute(225, "class", "calsalor-theme-toggle btn btn-sm btn-outline-secondary");
        b.AddAttribute(226, "aria-label", L["Tema.Degistir"].Value);
        b.AddAttribute(227, "title", L["Tema.Degistir"].Value);
        b.AddAttribute(228, "onclick", "calsalorDrawer.toggleTheme()");
        b.AddMarkupContent(229, "<i class=\"bi bi-circle-half\"></i>");
        b.CloseElement();

        b.OpenComponent<AuthorizeView>(230);
        // Only an Authorized fragment is given, so anonymous users see none of these account
        // controls.
        b.AddAttribute(231, "Authorized", (RenderFragment<AuthenticationState>)(context => b2 =>
        {
            b2.OpenElement(232, "span");
            b2.AddAttribute(233, "class", "small text-body-secondary d-none d-md-inline ms-2");
            b2.AddMarkupContent(234, "<i class=\"bi bi-person-circle me-1\"></i>");
            // Identity or Name can be null; adding null content renders nothing.
            b2.AddContent(235, context.User.Identity?.Name);
            b2.CloseElement();
            b2.OpenElement(236, "a");
            b2.AddAttribute(237, "href", "hesap/iki-adim");
            b2.AddAttribute(238, "class", "btn btn-sm btn-outline-secondary ms-1");
            b2.AddAttribute(239, "title", L["IkiAdim.Baslik"].Value);
            b2.AddAttribute(240, "aria-label", L["IkiAdim.Baslik"].Value);
            b2.AddMarkupContent(241, "<i class=\"bi bi-shield-lock\"></i>");
            b2.CloseElement();
            b2.OpenElement(242, "a");
            b2.AddAttribute(243, "href", "/sifre-degistir");
            b2.AddAttribute(244, "class", "btn btn-sm btn-outline-secondary ms-1");
            b2.AddAttribute(245, "title", L["Kimlik.ParolaDegistir"].Value);
            b2.AddMarkupContent(246, "<i class=\"bi bi-key\"></i>");
            b2.CloseElement();
            b2.OpenComponent<CalsalorCikisDugmesi>(247);
            b2.CloseComponent();
        }));
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
    }

    private void DemoBandi(RenderTreeBuilder b)
    {
        b.OpenElement(300, "div");
        b.AddAttribute(301, "class", "bt-demo-bant");
        b.AddAttribute(302, "role", "status");
        b.AddAttribute(303, "data-testid", "demo-bant");
        b.AddMarkupContent(304, "<i class=\"bi bi-easel2\"></i>");
        b.OpenElement(305, "span");
        b.OpenElement(306, "strong");
        b.AddContent(307, L["Demo.Bant.Baslik"].Value);
        b.CloseElement();
        b.AddContent(308, " ");
        b.AddContent(309, L["Demo.Bant.Metin"].Value);
        // The reset time is converted to the process's local time zone and formatted as
        // day.month.year hour:minute.
        if (_demoSon is { } son)
        {
            b.OpenElement(310, "span");
            b.AddAttribute(311, "class", "ms-1 text-body-secondary");
            b.AddContent(312, string.Format(L["Demo.Bant.Son"].Value, son.ToLocalTime().ToString("dd.MM.yyyy HH:mm")));
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenComponent<AuthorizeView>(313);
        // The reset button appears only for users who satisfy the "Yonetim" policy.
        b.AddComponentParameter(314, "Policy", "Yonetim");
        b.AddAttribute(315, "ChildContent", (RenderFragment<AuthenticationState>)(_ => b2 =>
        {
            b2.OpenElement(316, "button");
            b2.AddAttribute(317, "class", "btn btn-sm btn-outline-secondary ms-auto");
            b2.AddAttribute(318, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DemoSifirlaAsync));
            // Blazor drops a boolean attribute when it is false, so the button is enabled while no
            // reset is running.
            b2.AddAttribute(319, "disabled", _demoMesgul);
            b2.AddAttribute(320, "data-testid", "demo-sifirla");
            b2.AddMarkupContent(321, "<i class=\"bi bi-arrow-counterclockwise me-1\"></i>");
            b2.AddContent(322, L["Demo.Sifirla"].Value);
            b2.CloseElement();
        }));
        b.CloseComponent();
        b.CloseElement();
    }

    private void Icerik(RenderTreeBuilder b)
    {
        b.OpenComponent<CascadingValue<CalsalorConfirm>>(400);
        // IsFixed is false so that when _onay changes from null to the captured instance, the
        // change reaches the components that receive it.
        b.AddComponentParameter(401, "Value", _onay);
        b.AddComponentParameter(402, "IsFixed", false);
        b.AddComponentParameter(403, "ChildContent", (RenderFragment)(b2 =>
        {
            b2.OpenComponent<CascadingValue<CalsalorToast>>(404);
            b2.AddComponentParameter(405, "Value", _toast);
            b2.AddComponentParameter(406, "IsFixed", false);
            b2.AddComponentParameter(407, "ChildContent", (RenderFragment)(b3 =>
            {
                b3.OpenComponent<ErrorBoundary>(408);
                // The routed page is wrapped in an ErrorBoundary, so an exception thrown in a page
                // replaces only the content area with the error panel.
                b3.AddAttribute(409, "ChildContent", (RenderFragment)(b4 => b4.AddContent(410, Body)));
                b3.AddAttribute(411, "ErrorContent", (RenderFragment<Exception>)(hata => b4 => HataPaneli(b4, hata)));
                b3.AddComponentReferenceCapture(412, o => _sinir = (ErrorBoundary)o);
                b3.CloseComponent();
            }));
            b2.CloseComponent();
        }));
        b.CloseComponent();
    }

    private void HataPaneli(RenderTreeBuilder b, Exception hata)
    {
        b.OpenElement(500, "div");
        b.AddAttribute(501, "class", "card border-danger-subtle shadow-sm my-4");
        b.AddAttribute(502, "role", "alert");
        b.OpenElement(503, "div");
        b.AddAttribute(504, "class", "card-body d-flex gap-3");
        b.AddMarkupContent(505, "<i class=\"bi bi-exclamation-octagon text-danger fs-3 lh-1\"></i>");
        b.OpenElement(506, "div");
        b.OpenElement(507, "h2");
        b.AddAttribute(508, "class", "h6 fw-semibold mb-1");
        b.AddContent(509, L["Hata.Baslik"].Value);
        b.CloseElement();
        b.OpenElement(510, "p");
        b.AddAttribute(511, "class", "small text-body-secondary mb-2");
        b.AddContent(512, L["Hata.Aciklama"].Value);
        b.AddContent(513, " ");
        b.OpenElement(514, "code");
        b.AddContent(515, HataKimligi(hata));
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(516, "button");
        b.AddAttribute(517, "class", "btn btn-primary btn-sm");
        // Recover clears the boundary's error state and renders Body again; the null check covers
        // a boundary that has not been captured yet.
        b.AddAttribute(518, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sinir?.Recover()));
        b.AddMarkupContent(519, "<i class=\"bi bi-arrow-clockwise me-1\"></i>");
        b.AddContent(520, L["Ortak.Yenile"].Value);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // Re-render only once, after the first render, so that the references captured then reach
        // the cascading values; doing this on every render would loop forever.
        if (firstRender) StateHasChanged();
    }

    /// <summary>Çalışma dili — yönlendirme tabanlıdır; çalışmış yol korunup oraya dönülür.</summary>
    private string DilUrl(string kultur) =>
        "/set-culture?culture=" + kultur + "&redirect=" +
        Uri.EscapeDataString("/" + Nav.ToBaseRelativePath(Nav.Uri));

    /// <summary>Aynı istisna her çizimde aynı kimliği alır; log kaydıyla eşleştirilir.</summary>
    private string HataKimligi(Exception hata)
    {
        // A new id is made only when a different exception instance arrives. If the same exception
        // is rendered twice, it is logged once and the same id is returned. The id is the first 8
        // hex characters of a GUID, in upper case.
        if (!ReferenceEquals(hata, _sonHata))
        {
            _sonHata = hata;
            _kimlik = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
            Log.LogError(hata, "Arayüz hata sınırı (kimlik {Kimlik}).", _kimlik);
        }

        return _kimlik;
    }

    protected override void OnInitialized()
    {
        // Paired with the unsubscribe in Dispose; without it, the handler would keep the layout
        // reachable after disposal.
        Nav.LocationChanged += Degisti;
        // Fire-and-forget: BekleyenYenileAsync catches its own exceptions, so the discarded task
        // never faults unobserved.
        _ = BekleyenYenileAsync();
    }

    // Oturum yoksa/kurulmadıysa sorgu hiç çalışmaz.
    private void Degisti(object? s, LocationChangedEventArgs e) => _ = BekleyenYenileAsync();

    /// <summary>Onay rozeti her sayfa geçişinde yenilenir; yeniden çizim yalnız sayı değişirse yapılır.</summary>
    private async Task BekleyenYenileAsync()
    {
        try
        {
            // Both guards return early, so an unfinished setup or an anonymous user never triggers
            // the query.
            if (!Kurulum.Tamam) return;
            var oturum = await Auth.GetAuthenticationStateAsync();
            if (oturum.User.Identity?.IsAuthenticated != true) return;
            // The count covers every work item currently in the OnayBekliyor state.
            var sayi = (await Kapamalar.DurumdakilerAsync(CalismaDurumu.OnayBekliyor)).Count;
            // Skips re-rendering when nothing changed; for example, a count of 3 that stays 3
            // causes no render.
            if (sayi == _bekleyen) return;
            _bekleyen = sayi;
            // InvokeAsync moves StateHasChanged onto the renderer's context, because a navigation
            // event or the continuation may arrive outside it.
            await InvokeAsync(StateHasChanged);
        }
        catch { } // Rozet tamamlayıcıdır — başarısızlığı ekrana hata olarak yansıtılmaz
    }

    public void Dispose() => Nav.LocationChanged -= Degisti;

    /// <summary>
    /// Demo verisini onay alındıktan sonra sıfırlar; başarılıysa son sıfırlama zamanını
    /// yeniler ve sayfayı baştan yükler.
    /// </summary>
    private async Task DemoSifirlaAsync()
    {
        // Both the demo service and the captured confirm dialog are needed; if either is missing
        // the click does nothing.
        if (_demo is null || _onay is null) return;
        var evet = await _onay.AskAsync(L["Demo.Sifirla.Soru"],
            L["Demo.Sifirla"], L["Demo.Sifirla"], L["Ortak.Vazgec"], danger: true);
        if (!evet) return;
        // Set only after the user confirms; the finally block clears it whether the reset
        // succeeds, reports busy or throws.
        _demoMesgul = true;
        try
        {
            // A false result means the reset did not run, which is reported with the busy message
            // instead of as an error.
            if (await _demo.SifirlaAsync())
            {
                _demoSon = await _demo.SonSifirlamaAsync();
                _toast?.ShowSuccess(L["Demo.Sifirlandi"]);
                // forceLoad reloads the whole app, so every component reads the reset data fresh;
                // the toast may not stay visible after the reload.
                Nav.NavigateTo(Nav.Uri, forceLoad: true);
            }
            else _toast?.ShowError(L["Demo.Mesgul"]);
        }
        catch (Exception hata)
        {
            Log.LogWarning(hata, "Demo sıfırlanamadı.");
            // The exception message is shown to the user as it is; the full exception goes only to
            // the warning log.
            _toast?.ShowError(hata.Message);
        }
        finally
        {
            _demoMesgul = false;
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Runs before the first render completes its async work, so the banner may appear in a
        // later render once this finishes.
        _demo = Hizmetler.GetService<DemoTohumu>(); // demo kimliği yoksa kayıtlı değildir — bant görünmez, sorgu atılmaz
        if (_demo is not null)
        {
            // A failure here leaves _demoSon null; the banner still shows, only without the last
            // reset time.
            try { _demoSon = await _demo.SonSifirlamaAsync(); }
            catch { /* tamamlayıcı — başarısızlığı ekrana yansıtılmaz */ }
        }
    }
}
