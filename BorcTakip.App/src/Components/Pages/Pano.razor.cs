/*
 * Renders the authorized home dashboard at the site root as a grid of cards: pending approvals,
 * definition counts, Logo connection readiness, recent closings, upcoming scheduled runs, license
 * state, recent agent runs and a monthly/yearly value summary. OnInitializedAsync subscribes to
 * the runner's CalismaBitti event and calls YukleAsync, which fills the private fields that
 * BuildRenderTree reads. Each time a run finishes, the whole load is repeated and the page
 * re-rendered. Dispose removes the subscription. The markup is built by hand with
 * RenderTreeBuilder, so each fixed sequence number identifies one source position for Blazor's
 * diffing.
 */
using BorcTakip.App.Altyapi;
using BorcTakip.App.Components.Shared;
using BorcTakip.Core.Calisma;
using Erp.Ajan.Blazor;
using Erp.Ajan.Calisma;
using Erp.Ajan.Lisans;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using LS = BorcTakip.App.Resources.AppStrings;

namespace BorcTakip.App.Components.Pages;

/// <summary>Giriş sonrası karşılama.</summary>
[Authorize]
[Route("/")]
public class Pano : ComponentBase, IDisposable
{
    /// <summary>
    /// Injected services, all set by the framework before OnInitializedAsync runs.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private Erp.Ajan.Ayarlar.AjanAyarlari Ayarlar { get; set; } = null!;
    [Inject] private TanimZamanlayici Zamanlayici { get; set; } = null!;
    [Inject] private IKapamaCalismaDeposu Kapamalar { get; set; } = null!;
    [Inject] private BorcTakip.Core.Tanimlar.TanimDeposu Tanimlar { get; set; } = null!;
    [Inject] private IAjanLisans Lisans { get; set; } = null!;
    [Inject] private AjanCalistirici Calistirici { get; set; } = null!;
    [Inject] private ICalismaDeposu Depo { get; set; } = null!;
    [Inject] private IStringLocalizer<LS> L { get; set; } = null!;
    [Inject] private BorcTakip.Core.Calisma.IKapamaOrtami Ortam { get; set; } = null!;

    /// <summary>
    /// Stays null until YukleAsync assigns it, and BuildRenderTree shows only the header and a
    /// spinner while it is null.
    /// </summary>
    private IReadOnlyList<CalismaKaydi>? _son;
    private AjanLisansDurumu? _lisans;
    private int _tanimAktif;
    private int _tanimToplam;
    /// <summary>
    /// Count of closings in OnayBekliyor status. It also selects the colour of the approvals card.
    /// </summary>
    private int _bekleyen;
    /// <summary>
    /// Starts empty so the recent-closings card can render even if its load fails.
    /// </summary>
    private IReadOnlyList<KapamaCalismasi> _kapamalar = [];
    /// <summary>
    /// Upcoming runs as (definition name, scheduled time) pairs, earliest first, at most five.
    /// </summary>
    private List<(string Ad, DateTime Zaman)> _siradaki = new();
    /// <summary>
    /// Null when the Logo settings could not be read. Both readiness badges then show the warning
    /// style.
    /// </summary>
    private BorcTakip.Core.Logo.LogoAyarlari? _logo;
    /// <summary>
    /// Minutes credited per closed line. It keeps 1 until the setting is parsed and is echoed in
    /// the value card's hint.
    /// </summary>
    private int _dakikaSatir = 1;
    /// <summary>
    /// Both are null when the value summary has not been computed or its calculation threw. Either
    /// one being null hides the table.
    /// </summary>
    private DegerOzeti? _degerAy, _degerYil;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The browser tab title is the localized app name and page name joined by a middle dot.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(icerik =>
        {
            icerik.AddContent(2, L["App.Ad"].Value);
            icerik.AddMarkupContent(3, " · ");
            icerik.AddContent(4, L["Nav.Pano"].Value);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n\r\n");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "calsalor-page-head");
        builder.OpenElement(8, "div");
        builder.OpenElement(9, "h1");
        builder.AddAttribute(10, "class", "calsalor-page-title");
        builder.AddMarkupContent(11, "<i class=\"bi bi-speedometer2 me-2 text-secondary\"></i>");
        builder.AddContent(12, L["Pano.Baslik"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n        ");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "calsalor-page-sub");
        builder.AddContent(16, L["Pano.Alt"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // _son is the first field YukleAsync assigns. The initial render that Blazor performs
        // while OnInitializedAsync is still pending therefore shows only this loading line, and
        // the early return skips every card.
        if (_son == null)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "text-body-secondary py-4");
            builder.AddMarkupContent(19, "<span class=\"spinner-border spinner-border-sm me-2\"></span>");
            builder.AddContent(20, L["Ortak.Yukleniyor"].Value);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "bt-grid");

        // Bekleyen onaylar
        builder.OpenElement(23, "section");
        // The card modifier becomes "bilgi" when at least one approval is waiting and "ok" when
        // none are.
        builder.AddAttribute(24, "class", "bt-kart bt-col-4 bt-kart--" + (_bekleyen > 0 ? "bilgi" : "ok"));
        builder.AddAttribute(25, "data-testid", "pano-onay");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "bt-kart__ust");
        builder.AddMarkupContent(28, "<i class=\"bi bi-hourglass-split\"></i>");
        builder.AddContent(29, L["Pano.BekleyenOnay"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(30, "\r\n        ");
        builder.OpenElement(31, "p");
        builder.AddAttribute(32, "class", "mb-2");
        builder.OpenElement(33, "span");
        builder.AddAttribute(34, "class", "fs-3 fw-semibold tabular-nums");
        builder.AddContent(35, _bekleyen);
        builder.CloseElement();
        builder.AddContent(36, " ");
        builder.OpenElement(37, "span");
        builder.AddAttribute(38, "class", "text-body-secondary");
        // Picks the "no approvals" or "approvals waiting" wording from the same count shown beside
        // it.
        builder.AddContent(39, (_bekleyen == 0 ? L["Pano.OnayYok"] : L["Pano.OnayVar"]).Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\r\n        ");
        builder.OpenElement(41, "a");
        builder.AddAttribute(42, "class", "btn btn-sm btn-outline-primary");
        builder.AddAttribute(43, "href", "onaylar");
        builder.AddMarkupContent(44, "<i class=\"bi bi-arrow-right me-1\"></i>");
        builder.AddContent(45, L["Nav.Onaylar"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(46, "\r\n\r\n    ");

        // Tanımlar
        builder.OpenElement(47, "section");
        builder.AddAttribute(48, "class", "bt-kart bt-col-4");
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "bt-kart__ust");
        builder.AddMarkupContent(51, "<i class=\"bi bi-sliders\"></i>");
        builder.AddContent(52, L["Nav.Tanimlar"].Value);
        builder.CloseElement();
        // With no definitions at all, a message replaces the count. Otherwise the active count is
        // shown large and the total goes into the formatted text, e.g. 3 active of 5 renders "3"
        // plus the Pano.TanimSayi text filled with 5.
        if (_tanimToplam == 0)
        {
            builder.OpenElement(53, "p");
            builder.AddAttribute(54, "class", "text-body-secondary mb-2");
            builder.AddContent(55, L["Pano.TanimYok"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(56, "p");
            builder.AddAttribute(57, "class", "mb-2");
            builder.OpenElement(58, "span");
            builder.AddAttribute(59, "class", "fs-3 fw-semibold tabular-nums");
            builder.AddContent(60, _tanimAktif);
            builder.CloseElement();
            builder.AddContent(61, " ");
            builder.OpenElement(62, "span");
            builder.AddAttribute(63, "class", "text-body-secondary");
            builder.AddContent(64, string.Format(L["Pano.TanimSayi"].Value, _tanimToplam));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(65, "a");
        builder.AddAttribute(66, "class", "btn btn-sm btn-outline-primary");
        builder.AddAttribute(67, "href", "tanimlar");
        builder.AddMarkupContent(68, "<i class=\"bi bi-arrow-right me-1\"></i>");
        builder.AddContent(69, L["Nav.Tanimlar"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(70, "\r\n\r\n    ");

        // Logo bağlantısı
        var yazimHazir = _logo?.YazimHazir ?? false;
        var sqlHazir = _logo?.SqlHazir ?? false;
        builder.OpenElement(71, "section");
        // The card colour follows write readiness only. SQL readiness affects just its own badge
        // below.
        builder.AddAttribute(72, "class", "bt-kart bt-col-4 bt-kart--" + (yazimHazir ? "ok" : "uyari"));
        builder.AddAttribute(73, "data-testid", "pano-logo");
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "bt-kart__ust");
        builder.AddMarkupContent(76, "<i class=\"bi bi-plug\"></i>");
        builder.AddContent(77, L["Pano.LogoBaglanti"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(78, "\r\n        ");
        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "d-flex flex-wrap gap-2 mb-2");
        builder.OpenElement(81, "span");
        builder.AddAttribute(82, "class", "bt-durum bt-durum--" + (sqlHazir ? "ok" : "uyari"));
        builder.AddMarkupContent(83, "<i class=\"bt-durum__nokta\"></i>");
        builder.AddContent(84, L["Pano.SqlHazir"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(85, "\r\n            ");
        builder.OpenElement(86, "span");
        builder.AddAttribute(87, "class", "bt-durum bt-durum--" + (yazimHazir ? "ok" : "uyari"));
        builder.AddMarkupContent(88, "<i class=\"bt-durum__nokta\"></i>");
        builder.AddContent(89, L["Pano.YazimHazir"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(90, "\r\n        ");
        builder.OpenElement(91, "a");
        builder.AddAttribute(92, "class", "btn btn-sm btn-outline-primary");
        builder.AddAttribute(93, "href", "ayarlar");
        builder.AddMarkupContent(94, "<i class=\"bi bi-arrow-right me-1\"></i>");
        builder.AddContent(95, L["Nav.Ayarlar"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(96, "\r\n\r\n    ");

        // Son kapamalar
        builder.OpenElement(97, "section");
        builder.AddAttribute(98, "class", "bt-kart bt-col-8");
        builder.AddAttribute(99, "data-testid", "pano-son");
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "bt-kart__ust");
        builder.AddMarkupContent(102, "<i class=\"bi bi-journal-check\"></i>");
        builder.AddContent(103, L["Pano.SonKapama"].Value);
        builder.OpenElement(104, "a");
        builder.AddAttribute(105, "class", "ms-auto small text-decoration-none");
        builder.AddAttribute(106, "href", "calismalar");
        builder.AddContent(107, L["Pano.Tumu"].Value);
        builder.CloseElement();
        builder.CloseElement();
        // An empty list, either from no data or from the reset in YukleAsync's catch, shows a
        // message instead of the table.
        if (_kapamalar.Count == 0)
        {
            builder.OpenElement(108, "p");
            builder.AddAttribute(109, "class", "text-body-secondary mb-0 small");
            builder.AddContent(110, L["Pano.CalismaYok"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(111, "table");
            builder.AddAttribute(112, "class", "table table-sm bt-mini align-middle mb-0");
            builder.OpenElement(113, "tbody");
            foreach (var c in _kapamalar)
            {
                builder.OpenElement(114, "tr");
                builder.AddAttribute(115, "class", "bt-mini__satir");
                // Each row's click handler captures that iteration's record, so clicking a row
                // navigates to its own run through Ac.
                builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ac(c.Id)));
                builder.OpenElement(117, "td");
                builder.AddAttribute(118, "class", "text-nowrap tabular-nums text-body-secondary");
                builder.AddContent(119, Gosterim.Tarih(c.Olusturma));
                builder.CloseElement();
                builder.AddMarkupContent(120, "\r\n                        ");
                builder.OpenElement(121, "td");
                builder.AddAttribute(122, "class", "text-truncate");
                builder.AddAttribute(123, "style", "max-width:16rem");
                builder.AddContent(124, c.TanimAdi);
                builder.CloseElement();
                builder.AddMarkupContent(125, "\r\n                        ");
                builder.OpenElement(126, "td");
                builder.OpenComponent<KapamaDurumRozeti>(127);
                builder.AddComponentParameter(128, "Durum", c.Durum);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(129, "\r\n                        ");
                builder.OpenElement(130, "td");
                builder.AddAttribute(131, "class", "text-end text-nowrap tabular-nums");
                // In these four statuses the amount actually closed is shown. In any other status,
                // such as OnayBekliyor, the planned amount is shown instead.
                var kapandi = c.Durum is CalismaDurumu.Uygulandi or CalismaDurumu.KismiUygulandi
                    or CalismaDurumu.Hata or CalismaDurumu.GeriAlindi;
                builder.AddContent(132, CalismaGosterim.Para(kapandi ? c.KapatilanToplam : c.KapanacakToplam));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(133, "\r\n\r\n    ");

        // Sıradaki çalışmalar
        builder.OpenElement(134, "section");
        builder.AddAttribute(135, "class", "bt-kart bt-col-4");
        builder.AddAttribute(136, "data-testid", "pano-siradaki");
        builder.OpenElement(137, "div");
        builder.AddAttribute(138, "class", "bt-kart__ust");
        builder.AddMarkupContent(139, "<i class=\"bi bi-calendar-event\"></i>");
        builder.AddContent(140, L["Pano.Siradaki"].Value);
        builder.CloseElement();
        // The empty message is added, but the list element below is still rendered, just with no
        // items.
        if (_siradaki.Count == 0)
        {
            builder.OpenElement(141, "p");
            builder.AddAttribute(142, "class", "text-body-secondary mb-0 small");
            builder.AddContent(143, L["Pano.SiradakiYok"].Value);
            builder.CloseElement();
        }
        builder.OpenElement(144, "ul");
        builder.AddAttribute(145, "class", "list-unstyled mb-0");
        foreach (var (ad, zaman) in _siradaki)
        {
            builder.OpenElement(146, "li");
            builder.AddAttribute(147, "class", "d-flex align-items-center gap-2 py-1 border-bottom border-light-subtle");
            builder.OpenElement(148, "span");
            builder.AddAttribute(149, "class", "small text-truncate flex-grow-1");
            builder.AddAttribute(150, "title", ad);
            builder.AddContent(151, ad);
            builder.CloseElement();
            builder.AddMarkupContent(152, "\r\n                    ");
            builder.OpenElement(153, "span");
            builder.AddAttribute(154, "class", "small text-body-secondary tabular-nums");
            // The scheduled time is formatted as stored, with no time-zone conversion, unlike the
            // run start times in the card below.
            builder.AddContent(155, zaman.ToString("dd.MM.yyyy HH:mm"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(156, "\r\n\r\n    ");

        // Lisans
        var lisansGecerli = _lisans?.Gecerli ?? false;
        builder.OpenElement(157, "section");
        builder.AddAttribute(158, "class", "bt-kart bt-col-4 bt-kart--" + (lisansGecerli ? "ok" : "uyari"));
        builder.OpenElement(159, "div");
        builder.AddAttribute(160, "class", "bt-kart__ust");
        builder.AddMarkupContent(161, "<i class=\"bi bi-shield-check\"></i>");
        builder.AddContent(162, L["Pano.Lisans"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(163, "\r\n        ");
        builder.OpenElement(164, "div");
        builder.AddAttribute(165, "class", "fw-semibold");
        builder.AddContent(166, (lisansGecerli ? L["Pano.LisansVar"] : L["Pano.LisansYok"]).Value);
        builder.CloseElement();
        // The policy hint appears only when the license is not valid.
        if (!lisansGecerli)
        {
            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "calsalor-hint mt-2");
            builder.AddContent(169, L["Lisans.Ilke"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(170, "\r\n\r\n    ");

        // Son çalışmalar
        builder.OpenElement(171, "section");
        builder.AddAttribute(172, "class", "bt-kart bt-col-4");
        builder.OpenElement(173, "div");
        builder.AddAttribute(174, "class", "bt-kart__ust");
        builder.AddMarkupContent(175, "<i class=\"bi bi-clock-history\"></i>");
        builder.AddContent(176, L["Pano.SonCalismalar"].Value);
        builder.OpenElement(177, "a");
        builder.AddAttribute(178, "class", "ms-auto small text-decoration-none");
        builder.AddAttribute(179, "href", "gecmis");
        builder.AddContent(180, L["Pano.Tumu"].Value);
        builder.CloseElement();
        builder.CloseElement();
        // The empty message sits above an empty list, the same pattern as the upcoming-runs card.
        if (_son.Count == 0)
        {
            builder.OpenElement(181, "p");
            builder.AddAttribute(182, "class", "text-body-secondary mb-0 small");
            builder.AddContent(183, L["Pano.CalismaYok"].Value);
            builder.CloseElement();
        }
        builder.OpenElement(184, "ul");
        builder.AddAttribute(185, "class", "list-unstyled mb-0");
        // YukleAsync asks for 8 records, but at most the first six are listed.
        foreach (var kayit in _son.Take(6))
        {
            builder.OpenElement(186, "li");
            builder.AddAttribute(187, "class", "d-flex align-items-center gap-2 py-1 border-bottom border-light-subtle");
            builder.OpenComponent<AjanDurumRozeti>(188);
            builder.AddComponentParameter(189, "Durum", kayit.Durum);
            builder.CloseComponent();
            builder.AddMarkupContent(190, "\r\n                    ");
            builder.OpenElement(191, "span");
            builder.AddAttribute(192, "class", "small text-truncate flex-grow-1");
            // The tooltip carries the run's summary text, while the visible label is the job name
            // from IsAdi.
            builder.AddAttribute(193, "title", kayit.Ozet);
            builder.AddContent(194, IsAdi(kayit.IsKodu));
            builder.CloseElement();
            builder.AddMarkupContent(195, "\r\n                    ");
            builder.OpenElement(196, "span");
            builder.AddAttribute(197, "class", "small text-body-secondary tabular-nums");
            // The start time is converted to local time and printed without a year, e.g. "07.03
            // 14:05".
            builder.AddContent(198, kayit.Baslangic.ToLocalTime().ToString("dd.MM HH:mm"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(199, "\r\n\r\n    ");

        // Değer özeti
        builder.OpenElement(200, "section");
        builder.AddAttribute(201, "class", "bt-kart bt-col-4 bt-kart--ok");
        builder.AddAttribute(202, "data-testid", "pano-deger");
        builder.OpenElement(203, "div");
        builder.AddAttribute(204, "class", "bt-kart__ust");
        builder.AddMarkupContent(205, "<i class=\"bi bi-graph-up-arrow\"></i>");
        builder.AddContent(206, L["Pano.Deger"].Value);
        builder.CloseElement();
        // Either summary being null shows the no-data text. The table needs both the month and the
        // year columns.
        if (_degerAy is null || _degerYil is null)
        {
            builder.OpenElement(207, "p");
            builder.AddAttribute(208, "class", "text-body-secondary mb-0 small");
            builder.AddContent(209, L["Pano.CalismaYok"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(210, "table");
            builder.AddAttribute(211, "class", "table table-sm bt-mini align-middle mb-2");
            builder.OpenElement(212, "thead");
            builder.OpenElement(213, "tr");
            builder.AddMarkupContent(214, "<th></th>");
            builder.OpenElement(215, "th");
            builder.AddAttribute(216, "class", "text-end");
            builder.AddContent(217, L["Pano.Deger.BuAy"].Value);
            builder.CloseElement();
            builder.OpenElement(218, "th");
            builder.AddAttribute(219, "class", "text-end");
            builder.AddContent(220, L["Pano.Deger.BuYil"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(221, "\r\n                ");
            builder.OpenElement(222, "tbody");

            builder.OpenElement(223, "tr");
            builder.OpenElement(224, "td");
            builder.AddAttribute(225, "class", "text-body-secondary");
            builder.AddContent(226, L["Pano.Deger.Satir"].Value);
            builder.CloseElement();
            builder.OpenElement(227, "td");
            builder.AddAttribute(228, "class", "text-end tabular-nums");
            // "N0" adds group separators and no decimals in the current culture, e.g. 12345
            // renders as "12.345" under a Turkish culture.
            builder.AddContent(229, _degerAy.KapananSatir.ToString("N0"));
            builder.CloseElement();
            builder.OpenElement(230, "td");
            builder.AddAttribute(231, "class", "text-end tabular-nums");
            builder.AddContent(232, _degerYil.KapananSatir.ToString("N0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(233, "\r\n                    ");

            builder.OpenElement(234, "tr");
            builder.OpenElement(235, "td");
            builder.AddAttribute(236, "class", "text-body-secondary");
            builder.AddContent(237, L["Pano.Deger.Tutar"].Value);
            builder.CloseElement();
            builder.OpenElement(238, "td");
            builder.AddAttribute(239, "class", "text-end tabular-nums text-nowrap");
            builder.AddContent(240, CalismaGosterim.Para(_degerAy.KapananTutar));
            builder.CloseElement();
            builder.OpenElement(241, "td");
            builder.AddAttribute(242, "class", "text-end tabular-nums text-nowrap");
            builder.AddContent(243, CalismaGosterim.Para(_degerYil.KapananTutar));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(244, "\r\n                    ");

            builder.OpenElement(245, "tr");
            builder.OpenElement(246, "td");
            builder.AddAttribute(247, "class", "text-body-secondary");
            builder.AddContent(248, L["Pano.Deger.Calisma"].Value);
            builder.CloseElement();
            builder.OpenElement(249, "td");
            builder.AddAttribute(250, "class", "text-end tabular-nums");
            builder.AddContent(251, _degerAy.Calisma);
            builder.CloseElement();
            builder.OpenElement(252, "td");
            builder.AddAttribute(253, "class", "text-end tabular-nums");
            builder.AddContent(254, _degerYil.Calisma);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(255, "\r\n                    ");

            builder.OpenElement(256, "tr");
            builder.OpenElement(257, "td");
            builder.AddAttribute(258, "class", "text-body-secondary");
            builder.AddContent(259, L["Pano.Deger.Sure"].Value);
            builder.AddContent(260, " ");
            builder.OpenElement(261, "span");
            builder.AddAttribute(262, "class", "badge text-bg-light border");
            builder.AddContent(263, L["Pano.Deger.Tahmin"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(264, "td");
            builder.AddAttribute(265, "class", "text-end tabular-nums text-nowrap");
            // Estimated minutes are turned into an hours/minutes text by Sure. The row label
            // carries a badge marking the value as an estimate.
            builder.AddContent(266, Sure(_degerAy.TahminiDakika));
            builder.CloseElement();
            builder.OpenElement(267, "td");
            builder.AddAttribute(268, "class", "text-end tabular-nums text-nowrap");
            builder.AddContent(269, Sure(_degerYil.TahminiDakika));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(270, "\r\n            ");
            builder.OpenElement(271, "div");
            builder.AddAttribute(272, "class", "calsalor-hint");
            // The hint shows the minutes-per-line factor used for the estimate.
            builder.AddContent(273, string.Format(L["Pano.Deger.Ipucu"].Value, _dakikaSatir));
            // The rolled-back count is appended only from the yearly summary, and only when it is
            // positive.
            if (_degerYil.GeriAlinan > 0)
            {
                builder.AddMarkupContent(274, " · ");
                builder.AddContent(275, string.Format(L["Pano.Deger.GeriAlinan"].Value, _degerYil.GeriAlinan));
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // Closes the bt-grid container opened before the first card.
        builder.CloseElement();
    }

    /// <summary>
    /// Delegates to DegerOzeti.SureMetni, passing the localized hour and minute unit strings.
    /// </summary>
    private string Sure(int dk) => DegerOzeti.SureMetni(dk, L["Pano.Deger.Sa"], L["Pano.Deger.Dk"]);

    /// <summary>
    /// Subscribing before the first load means a run that finishes while the page is still loading
    /// also triggers a reload.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Calistirici.CalismaBitti += Bitti;
        await YukleAsync();
    }

    private async Task YukleAsync()
    {
        // _son and _lisans sit outside any try block, so a failure here propagates out of
        // YukleAsync, unlike the guarded sections below.
        _son = await Depo.SonAsync(null, 8);
        _lisans = await Lisans.DurumAsync();
        // An empty catch leaves earlier values in place. If ListeAsync fails, the counts keep
        // their previous values (0 on first load). If ToDictionary throws on a repeated Id, the
        // counts are already updated but _siradaki keeps its old list.
        try
        {
            var tanimlar = await Tanimlar.ListeAsync();
            _tanimAktif = tanimlar.Count(x => x.Tanim.Aktif);
            _tanimToplam = tanimlar.Count;
            var ad = tanimlar.ToDictionary(x => x.Tanim.Id, x => x.Tanim.Ad);
            // Drops schedule entries whose key matches no known definition, orders the rest by
            // time ascending and keeps five. For example, 7 entries with one belonging to a
            // removed definition leaves 6, and the earliest 5 are shown with their names.
            _siradaki = Zamanlayici.Plan
                .Where(p => ad.ContainsKey(p.Key))
                .OrderBy(p => p.Value)
                .Take(5)
                .Select(p => (ad[p.Key], p.Value))
                .ToList();
        }
        catch { }
        try
        {
            // If the pending query succeeds but the recent list fails, _bekleyen keeps its new
            // count while the catch below empties _kapamalar.
            var bekleyenler = await Kapamalar.DurumdakilerAsync(CalismaDurumu.OnayBekliyor);
            _bekleyen = bekleyenler.Count;
            _kapamalar = await Kapamalar.ListeAsync(null, 10);
        }
        catch { _kapamalar = []; }
        try
        {
            // An empty default is passed when the setting is absent. DegerOzeti.DakikaCoz turns
            // the text into the per-line minute factor.
            var dakikaMetni = await Ayarlar.MetinAsync("Deger.DakikaSatir", "");
            _dakikaSatir = DegerOzeti.DakikaCoz(dakikaMetni);
            // A single "now" value feeds both the period starts and the upper bound, so the month
            // and year figures are computed against the same instant.
            var simdi = DateTimeOffset.Now;
            var (ay, yil) = DegerOzeti.DonemBaslari(simdi);
            // Both summaries are computed from this one list, fetched with a limit argument of
            // 5000.
            var tum = await Kapamalar.ListeAsync(null, 5000);
            // The upper bound passed is one minute after the current time. The month and year
            // calls differ only in their start.
            _degerAy = DegerOzeti.Hesapla(tum, ay, simdi.AddMinutes(1), _dakikaSatir);
            _degerYil = DegerOzeti.Hesapla(tum, yil, simdi.AddMinutes(1), _dakikaSatir);
        }
        catch { _degerAy = _degerYil = null; }
        // CancellationToken.None means this read is not cancelled from the page. On failure the
        // Logo card falls back to its warning state.
        try { _logo = await Ortam.LogoAsync(CancellationToken.None); }
        catch { _logo = null; }
    }

    /// <summary>
    /// Navigates to the relative path "calismalar/{id}", the detail route for one closing run.
    /// </summary>
    private void Ac(Guid id) => Nav.NavigateTo("calismalar/" + id);
    /// <summary>
    /// The event can arrive outside the component's render context, so InvokeAsync runs the reload
    /// on its dispatcher. StateHasChanged is needed because an event-driven change does not trigger
    /// a render by itself. The whole page reloads, whichever record finished.
    /// </summary>
    private void Bitti(CalismaKaydi k) => InvokeAsync(async () => { await YukleAsync(); StateHasChanged(); });

    /// <summary>
    /// Only the "borc-kapama" job code has a localized name. Any other code is shown as the raw
    /// code.
    /// </summary>
    private string IsAdi(string kod) => kod == "borc-kapama" ? L["Is.BorcKapama"] : kod;

    /// <summary>
    /// Unsubscribing stops the runner from holding this component and calling Bitti after the page
    /// has been removed.
    /// </summary>
    public void Dispose() => Calistirici.CalismaBitti -= Bitti;
}
