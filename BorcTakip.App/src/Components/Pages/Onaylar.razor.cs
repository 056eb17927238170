/*
 * Shows closing work items in the OnayBekliyor state in a grid, and lets the user open, approve or
 * reject each one. On start the component reads the signed-in user and records whether they hold
 * the Admin or Operator role. It then builds a KapamaIslemci from the injected services, the user
 * name, a rerender callback and YukleAsync as the reload step, defines the columns and loads the
 * list. Approve calls KapamaIslemci.OnaylaAsync directly. Reject stores the row in _secili and
 * opens ReddetModal, which hands its string to ReddetAsync. Neden decides per row whether both
 * action buttons are disabled and what their tooltip says.
 */
using Calsalor.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using BorcTakip.App.Altyapi;
using BorcTakip.App.Islem;
using BorcTakip.App.Components.Shared;
using BorcTakip.App.Resources;
using BorcTakip.Core.Calisma;

namespace BorcTakip.App.Components.Pages;

/// <summary>
/// Onay surecinde bekleyen kapama calismalari.
/// </summary>
[Authorize]
[Route("/onaylar")]
public class Onaylar : ComponentBase
{
    [Inject] private AuthenticationStateProvider Auth { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private KapamaPaneli Panel { get; set; } = null!;
    [Inject] private IKapamaCalismaDeposu Depo { get; set; } = null!;
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;
    /// <summary>
    /// Onay and Toast arrive as cascading values and are passed on as lambdas, so KapamaIslemci
    /// reads the current instance each time it uses them rather than a copy taken at construction.
    /// </summary>
    [CascadingParameter] private CalsalorConfirm Onay { get; set; } = null!;
    [CascadingParameter] private CalsalorToast Toast { get; set; } = null!;

    /// <summary>
    /// Null means the first load has not finished, and the page shows a spinner instead of the
    /// grid. After a failed load it holds the previous list, or an empty array if there was none.
    /// </summary>
    private IReadOnlyList<KapamaCalismasi>? _liste;
    /// <summary>
    /// Replaced once by Kolonlar during initialisation. The grid receives this same list on every
    /// render.
    /// </summary>
    private List<CalsalorColumn<KapamaCalismasi>> _kolonlar = new();
    /// <summary>
    /// Row chosen for rejection. It is set together with _reddet by the reject button and read by
    /// ReddetModal for its name and its OnReddet call.
    /// </summary>
    private KapamaCalismasi? _secili;
    /// <summary>
    /// Assigned only after the authentication state has been awaited in OnInitializedAsync, which
    /// is why Neden and the action template reach it with the null-conditional operator.
    /// </summary>
    private KapamaIslemci Islemci = null!;
    private string? _hata;
    /// <summary>
    /// _islem is true for Admin or Operator. _reddet is the open state of ReddetModal, bound
    /// two-way through Open and OpenChanged.
    /// </summary>
    private bool _islem, _reddet;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(__b =>
        {
            __b.AddContent(2, L["App.Ad"].Value);
            __b.AddMarkupContent(3, " · ");
            __b.AddContent(4, L["Nav.Onaylar"].Value);
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(5, "\r\n\r\n");
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "calsalor-dock");
        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "calsalor-page-head");
        __builder.OpenElement(10, "div");
        __builder.OpenElement(11, "h1");
        __builder.AddAttribute(12, "class", "calsalor-page-title");
        __builder.AddMarkupContent(13, "<i class=\"bi bi-hourglass-split me-2 text-secondary\"></i>");
        __builder.AddContent(14, L["Onaylar.Baslik"].Value);
        __builder.CloseElement();
        __builder.AddMarkupContent(15, "\r\n            ");
        __builder.OpenElement(16, "div");
        __builder.AddAttribute(17, "class", "calsalor-page-sub");
        __builder.AddContent(18, L["Onaylar.Alt"].Value);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // The error alert is independent of the list, so a failed refresh shows the message above
        // the rows that were last loaded.
        if (_hata != null)
        {
            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "class", "alert alert-danger py-2 small text-break");
            __builder.AddContent(21, _hata);
            __builder.CloseElement();
        }
        __builder.OpenElement(22, "p");
        __builder.AddAttribute(23, "class", "calsalor-hint mb-2");
        __builder.AddAttribute(24, "data-testid", "onay-ibare");
        __builder.AddMarkupContent(25, "<i class=\"bi bi-info-circle me-1\"></i>");
        __builder.AddContent(26, L["Islem.SorumlulukIbaresi"].Value);
        __builder.CloseElement();
        // The grid is only built once _liste is non-null, so its column templates never run before
        // the first load attempt completes.
        if (_liste == null)
        {
            __builder.OpenElement(27, "div");
            __builder.AddAttribute(28, "class", "text-body-secondary py-4");
            __builder.AddMarkupContent(29, "<span class=\"spinner-border spinner-border-sm me-2\"></span>");
            __builder.AddContent(30, L["Ortak.Yukleniyor"].Value);
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenComponent<CalsalorGrid<KapamaCalismasi>>(31);
            __builder.AddComponentParameter(32, "Items", _liste);
            __builder.AddComponentParameter(33, "Columns", _kolonlar);
            __builder.AddComponentParameter(34, "GridKey", "onaylar");
            __builder.AddComponentParameter(35, "EnableGrouping", true);
            __builder.AddComponentParameter(36, "EnableExport", true);
            __builder.AddComponentParameter(37, "Fill", true);
            __builder.AddComponentParameter(38, "OnRowClick",
                EventCallback.Factory.Create<KapamaCalismasi>(this, r => Git(r)));
            __builder.AddComponentParameter(39, "EmptyText", L["Onaylar.Bos"].Value);
            __builder.AddComponentParameter(40, "Title2", L["Onaylar.Baslik"].Value);
            __builder.AddComponentParameter(41, "SearchPlaceholder", L["Calismalar.Ara"].Value);
            __builder.AddAttribute(42, "ToolbarExtra", (RenderFragment)(__b =>
            {
                __b.OpenElement(43, "button");
                __b.AddAttribute(44, "class", "btn btn-sm btn-outline-secondary");
                // Refresh reruns YukleAsync. Success clears any earlier error, and failure keeps
                // the current rows.
                __b.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, YukleAsync));
                __b.AddAttribute(46, "title", L["Ortak.Yenile"].Value);
                __b.AddMarkupContent(47, "<i class=\"bi bi-arrow-clockwise me-1\"></i>");
                __b.AddContent(48, L["Ortak.Yenile"].Value);
                __b.CloseElement();
            }));
            __builder.CloseComponent();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(49, "\r\n\r\n");
        __builder.OpenComponent<ReddetModal>(50);
        // An empty name is passed while no row has been selected for rejection.
        __builder.AddComponentParameter(51, "Ad", _secili?.TanimAdi ?? "");
        __builder.AddComponentParameter(52, "OnReddet",
            EventCallback.Factory.Create<string>(this, r => Islemci.ReddetAsync(_secili, r)));
        __builder.AddComponentParameter(53, "Open", _reddet);
        __builder.AddComponentParameter(54, "OpenChanged",
            EventCallback.Factory.Create<bool>(this, v => _reddet = v));
        __builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        var oturum = (await Auth.GetAuthenticationStateAsync()).User;
        _islem = oturum.IsInRole("Admin") || oturum.IsInRole("Operator");
        // The last two arguments give KapamaIslemci a way to rerender through the component's
        // dispatcher and to reload the list after it acts.
        Islemci = new KapamaIslemci(Panel, Depo, L, Nav, () => Onay, () => Toast, oturum.Identity?.Name,
            () => InvokeAsync(StateHasChanged), YukleAsync);
        // Columns are built before loading so that they are ready when _liste becomes non-null and
        // the grid first renders.
        Kolonlar();
        await YukleAsync();
    }

    private async Task YukleAsync()
    {
        // Only the OnayBekliyor state is requested, and a successful load clears any earlier error
        // message.
        try { _liste = await Depo.DurumdakilerAsync(CalismaDurumu.OnayBekliyor); _hata = null; }
        catch (Exception ex) { _liste ??= Array.Empty<KapamaCalismasi>(); _hata = ex.Message; }
        // InvokeAsync routes the rerender through the renderer, so this works the same whether the
        // call comes from the refresh button, initialisation or KapamaIslemci.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The path is relative, so it is resolved against the application's base URI, for example
    /// calismalar/17 for Id 17.
    /// </summary>
    private void Git(KapamaCalismasi c) => Nav.NavigateTo($"calismalar/{c.Id}");

    /// <summary>Islem kapaliysa nedeni.</summary>
    private string? Neden(KapamaCalismasi c)
    {
        // Checks run in order. A row with a LogoSurecId, for example 42, is blocked with that
        // number even for an Admin. Without one, a missing role blocks it, then a busy
        // KapamaIslemci does. Null means both buttons are enabled.
        if (c.LogoSurecId is int s)
            return L["Neden.LogoSurecte", s].Value;
        if (!_islem) return L["Neden.Rol"].Value;
        // The == true comparison treats a not-yet-created KapamaIslemci as not busy.
        return Islemci?.Mesgul == true ? L["Panel.Mesgul"].Value : null;
    }

    /// <summary>Grid sutunlari.</summary>
    private void Kolonlar()
    {
        _kolonlar = new()
        {
            new CalsalorColumn<KapamaCalismasi>
            {
                // Text is the displayed form, while Value gives the grid a local DateTime to sort
                // and filter on.
                Key = "tarih", Title = L["Onaylar.Sunuldu"].Value, Width = "150px",
                Type = GridColType.Date, Format = "dd.MM.yyyy HH:mm", Filter = CalsalorColFilterKind.Date,
                Text = c => Gosterim.Tarih(c.Olusturma),
                Value = c => c.Olusturma.ToLocalTime().DateTime, CssClass = "text-nowrap",
            },
            new CalsalorColumn<KapamaCalismasi>
            {
                Key = "tanim", Title = L["Calismalar.Tanim"].Value, Text = c => c.TanimAdi,
                Value = c => c.TanimAdi,
            },
            new CalsalorColumn<KapamaCalismasi>
            {
                Key = "firma", Title = L["Tanimlar.FirmaDonem"].Value, Width = "110px",
                Text = c => $"{c.Firma:000} / {c.Donem:00}", Value = c => c.Firma * 100 + c.Donem,
                CssClass = "text-nowrap tabular-nums",
            },
            new CalsalorColumn<KapamaCalismasi>
            {
                Key = "kalan", Title = L["Onaylar.KalanSure"].Value, Width = "170px",
                Text = c => Gosterim.KalanSure(L, c.OnaySonTarih),
                Value = c => c.OnaySonTarih?.UtcDateTime,
                Template = c => (RenderFragment)(__b =>
                {
                    __b.OpenElement(55, "span");
                    // The bt-kalan--doldu modifier is added only when a deadline exists and
                    // KalanSure against the current time reports Doldu.
                    __b.AddAttribute(56, "class", "bt-kalan " +
                        ((c.OnaySonTarih is { } t && CalismaGosterim.KalanSure(t, DateTimeOffset.Now).Doldu) ? "bt-kalan--doldu" : ""));
                    __b.AddContent(57, Gosterim.KalanSure(L, c.OnaySonTarih));
                    __b.CloseElement();
                    __b.AddContent(58, " ");
                }),
            },
            new CalsalorColumn<KapamaCalismasi>
            {
                Key = "cari", Title = L["Calismalar.Cari"].Value, Width = "80px",
                Type = GridColType.Number, Format = "N0", Aggregate = GridAggregate.Sum,
                Text = c => c.CariSayisi.ToString(), Value = c => c.CariSayisi, CssClass = "text-end tabular-nums",
            },
            new CalsalorColumn<KapamaCalismasi>
            {
                Key = "eslesme", Title = L["Calismalar.Eslesme"].Value, Width = "90px",
                Type = GridColType.Number, Format = "N0", Aggregate = GridAggregate.Sum,
                Text = c => c.EslesmeSayisi.ToString(), Value = c => c.EslesmeSayisi, CssClass = "text-end tabular-nums",
            },
            new CalsalorColumn<KapamaCalismasi>
            {
                Key = "kapanacak", Title = L["Calismalar.Kapanacak"].Value, Width = "150px",
                Type = GridColType.Number, Format = "N2", Aggregate = GridAggregate.Sum,
                Text = c => CalismaGosterim.Para(c.KapanacakToplam), Value = c => c.KapanacakToplam,
                CssClass = "text-end text-nowrap tabular-nums",
            },
            new CalsalorColumn<KapamaCalismasi>
            {
                Key = "logosurec", Title = L["Detay.LogoSurec"].Value, Width = "150px",
                Text = c => c.LogoSurecId is int s ? L["Detay.LogoSurecSurec", s].Value : L["Onaylar.UygulamaIci"].Value,
                Value = c => c.LogoSurecId,
                Template = c => (RenderFragment)(__b =>
                {
                    __b.OpenElement(59, "span");
                    if (c.LogoSurecId is int s)
                    {
                        __b.OpenElement(60, "span");
                        __b.AddAttribute(61, "class", "badge text-bg-info");
                        // The badge tooltip shows LogoSurecAdim when present and the waiting text
                        // when it is null.
                        __b.AddAttribute(62, "title", c.LogoSurecAdim ?? L["Detay.LogoSurecBekliyor"].Value);
                        __b.AddMarkupContent(63, "<i class=\"bi bi-diagram-3 me-1\"></i>");
                        __b.AddContent(64, L["Detay.LogoSurecSurec", s]);
                        __b.CloseElement();
                    }
                    else
                    {
                        __b.OpenElement(65, "span");
                        __b.AddAttribute(66, "class", "text-body-secondary");
                        __b.AddContent(67, L["Onaylar.UygulamaIci"]);
                        __b.CloseElement();
                    }
                    __b.CloseElement();
                    __b.AddContent(68, " ");
                }),
            },
            new CalsalorColumn<KapamaCalismasi>
            {
                Key = "kullanici", Title = L["Calismalar.Kullanici"].Value, Width = "120px",
                DefaultHidden = true, Text = c => c.Kullanici ?? "", Value = c => c.Kullanici,
            },
            new CalsalorColumn<KapamaCalismasi>
            {
                Key = "aksiyon", Title = "", Width = "130px", ActionOnly = true, Gruplanabilir = false,
                Template = c => __b =>
                {
                    __b.OpenElement(69, "div");
                    __b.AddAttribute(70, "class", "d-flex gap-1");
                    // Stops clicks on any of the three buttons from reaching the row's OnRowClick
                    // handler.
                    __b.AddEventStopPropagationAttribute(71, "onclick", true);
                    __b.OpenElement(72, "button");
                    __b.AddAttribute(73, "class", "btn btn-sm btn-icon btn-outline-secondary");
                    __b.AddAttribute(74, "title", L["Calismalar.Ayrinti"].Value);
                    __b.AddAttribute(75, "onclick", EventCallback.Factory.Create(this, () => Git(c)));
                    __b.AddAttribute(76, "data-testid", "onay-ayrinti");
                    __b.AddMarkupContent(77, "<i class=\"bi bi-info-circle\"></i>");
                    __b.CloseElement();
                    // Onayla
                    __b.AddMarkupContent(78, "\r\n                        ");
                    // The tooltip sits on a wrapping span because browsers fire no mouse events on
                    // a disabled button, so the disabling reason from Neden would otherwise never
                    // show.
                    __b.OpenElement(79, "span");
                    __b.AddAttribute(80, "title", Neden(c) ?? L["Islem.OnayBaslik"].Value);
                    __b.OpenElement(81, "button");
                    __b.AddAttribute(82, "class", "btn btn-sm btn-icon btn-outline-success");
                    __b.AddAttribute(83, "disabled", Neden(c) != null);
                    __b.AddAttribute(84, "onclick", EventCallback.Factory.Create(this, () => Islemci.OnaylaAsync(c)));
                    __b.AddAttribute(85, "data-testid", "onay-onayla");
                    // The spinner replaces the check icon only for the row whose Id matches the
                    // key KapamaIslemci reports as active, in the form onay:{Id}.
                    if (Islemci?.Aktif == $"onay:{c.Id}")
                        __b.AddMarkupContent(86, "<span class=\"spinner-border spinner-border-sm\"></span>");
                    else __b.AddMarkupContent(87, "<i class=\"bi bi-check2-circle\"></i>");
                    __b.CloseElement();
                    __b.CloseElement();
                    // Reddet
                    __b.AddMarkupContent(88, "\r\n                        ");
                    __b.OpenElement(89, "span");
                    __b.AddAttribute(90, "title", Neden(c) ?? L["Islem.Reddet"].Value);
                    __b.OpenElement(91, "button");
                    __b.AddAttribute(92, "class", "btn btn-sm btn-icon btn-outline-danger");
                    __b.AddAttribute(93, "disabled", Neden(c) != null);
                    // Rejecting does not call KapamaIslemci here; it only selects the row and
                    // opens ReddetModal, which completes the call through OnReddet.
                    __b.AddAttribute(94, "onclick", EventCallback.Factory.Create(this, () => { _secili = c; _reddet = true; }));
                    __b.AddAttribute(95, "data-testid", "onay-reddet");
                    __b.AddMarkupContent(96, "<i class=\"bi bi-x-circle\"></i>");
                    __b.CloseElement();
                    __b.CloseElement();
                    __b.CloseElement();
                    __b.AddContent(97, " ");
                },
            },
        };
    }
}
