/*
 * Shows one debt-closing run at /calismalar/{Id} to signed-in users, with a summary, action
 * buttons and five grid tabs, building its markup by hand in BuildRenderTree. OnInitializedAsync
 * reads the user's roles, creates the KapamaIslemci helper with callbacks into this page
 * (including YukleAsync), and builds the grid columns. OnParametersSetAsync starts YukleAsync
 * whenever the route Id changes. YukleAsync fills the run, definition, data, report and
 * rollback-row fields, then rebuilds the columns, because one column title depends on the run's
 * status. Each render reads those fields, and the OnayNedeni, GeriAlNedeni and YenidenNedeni
 * methods return either null (action allowed) or a localized reason that both disables a button
 * and becomes its tooltip.
 */
using BorcTakip.App.Altyapi;
using BorcTakip.App.Islem;
using BorcTakip.App.Components.Shared;
using BorcTakip.App.Resources;
using BorcTakip.Core.Calisma;
using BorcTakip.Core.Tanimlar;
using Erp.BorcKapama;
using Calsalor.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;

namespace BorcTakip.App.Components.Pages;

/// <summary>Bir kapama çalışmasının özetini, işlem düğmelerini (onay, ret, durum yenileme, geri alma, yeniden önizleme) ve rapor sekmelerini gösterir.</summary>
[Microsoft.AspNetCore.Authorization.Authorize]
[Microsoft.AspNetCore.Components.Route("/calismalar/{Id:guid}")]
public class CalismaDetay : ComponentBase
{
    /// <summary>Açılan çalışmanın özlük kodu — <c>/calismalar/{Id}</c>.</summary>
    [Parameter] public System.Guid Id { get; set; }

    /// <summary>
    /// The loaded run. Despite the null! initializer it really is null before the first load and
    /// whenever the repository finds no run for Id, which is why the render and the reason methods
    /// test it.
    /// </summary>
    private BorcTakip.Core.Calisma.KapamaCalismasi _c = null!;
    /// <summary>
    /// The definition whose Id matches the run's TanimId, picked from the full definition list in
    /// YukleAsync. It stays null if none matches, and YenidenNedeni then disables the re-preview
    /// button.
    /// </summary>
    private BorcTakip.Core.Tanimlar.KapamaTanimi _tanim = null!;
    /// <summary>
    /// Stored plan, result and rollback data of the run. It is null when the repository returns no
    /// data; the "atlanan" tab and the rollback rows depend on it.
    /// </summary>
    private BorcTakip.Core.Calisma.KapamaCalismaVerisi _veri = null!;
    /// <summary>Plan ve sonuç — yoksa olduğu gibi boş kalır, sayfa sekmeleri buna göre gösterir.</summary>
    private Erp.BorcKapama.KapamaRaporu _rapor = null!;
    /// <summary>Veriyi okuyamıyorsa gerekçesi.</summary>
    private string? _hata;
    /// <summary>Çalışma açıldı ama raporu üretilemediyse gerekçesi — sekmedeki sayılar boş kalır.</summary>
    private string? _raporHata;
    /// <summary>Giriş yapan kullanıcı — işlemciye onaylayan/geri alan olarak verilir.</summary>
    private string? _kullanici;
    /// <summary>Giriş yapan Admin ya da Operator — onay, durum yenileme ve yeniden önizleme yapabilir.</summary>
    private bool _islem;
    /// <summary>Giriş yapan Admin — Geri Al düğmesi açılır.</summary>
    private bool _admin;
    /// <summary>
    /// Drives the Open parameter of ReddetModal. The Reddet button sets it to true, and the modal's
    /// OpenChanged callback writes it back when the modal closes.
    /// </summary>
    private bool _reddet;
    /// <summary>
    /// True only while DurumYenileAsync is waiting on the Logo status call. It disables the refresh
    /// button and swaps its icon for a spinner.
    /// </summary>
    private bool _yeniliyor;
    /// <summary>
    /// Id of the last load that was started. It starts as Guid.Empty and lets OnParametersSetAsync
    /// skip reloading when parameters are set again with the same Id.
    /// </summary>
    private System.Guid _yuklenen;

    /// <summary>
    /// Both cascade in from an ancestor and may be null. KapamaIslemci receives them through
    /// lambdas, so the value is read at the moment the helper uses it rather than when the helper
    /// is built.
    /// </summary>
    [Microsoft.AspNetCore.Components.CascadingParameter] private CalsalorConfirm? Onay { get; set; }
    [Microsoft.AspNetCore.Components.CascadingParameter] private CalsalorToast? Toast { get; set; }

    /// <summary>
    /// Used once, in OnInitializedAsync, to read the user's name and roles.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] private Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider Auth { get; set; } = null!;
    /// <summary>
    /// Only handed on to KapamaIslemci; this page does not navigate with it directly.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] private Microsoft.AspNetCore.Components.NavigationManager Nav { get; set; } = null!;
    /// <summary>Logo onay sürecinin güncel durumunu getirir.</summary>
    [Microsoft.AspNetCore.Components.Inject] private LogoSurecOnaySonuclari OnaySonuclari { get; set; } = null!;
    /// <summary>
    /// Only handed on to KapamaIslemci.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] private KapamaPaneli Panel { get; set; } = null!;
    /// <summary>
    /// Gives the definition list that YukleAsync searches for the run's definition.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] private BorcTakip.Core.Tanimlar.TanimDeposu Tanimlar { get; set; } = null!;
    /// <summary>
    /// Gives the run (GetirAsync) and its data (VeriAsync), and is also handed to KapamaIslemci.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] private BorcTakip.Core.Calisma.IKapamaCalismaDeposu Depo { get; set; } = null!;
    /// <summary>
    /// Several keys are built at run time by joining a prefix and an enum or status value, for
    /// example "Satir.Durum." + s.Durum, so every such value needs a matching resource entry.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;

    /// <summary>Onay, ret, geri alma ve önizleme işlemlerini yürüten yardımcı.</summary>
    private KapamaIslemci? Islemci;
    /// <summary>Geri alma denemelerinin cari satırları — her satır kaçıncı denemeden geldiğini taşır.</summary>
    private List<GeriSatir> _geriSatirlar = new();

    /// <summary>Verisi yüklenirken gösterilir — iç tablolarda açılışta "boş" durup sonradan dolmasın diye.</summary>
    private bool _yukleniyor = true;
    /// <summary>Açık sekme — çalışma değişince ilk sekmeye döner.</summary>
    private string _sekme = "cari";

    /// <summary>
    /// Column sets for the five grids. They stay empty until Kolonlar runs and are replaced by new
    /// lists on every run of it.
    /// </summary>
    private List<CalsalorColumn<CariOzeti>> _cariKolon = new();
    private List<CalsalorColumn<IslemSatiri>> _islemKolon = new();
    private List<CalsalorColumn<SorunSatiri>> _sorunKolon = new();
    private List<CalsalorColumn<AtlananCari>> _atlananKolon = new();
    private List<CalsalorColumn<GeriSatir>> _geriKolon = new();

    /// <summary>Bir geri alma denemesinin (1'den başlayan sırası) tek cari sonucu.</summary>
    private sealed record GeriSatir(int Deneme, CariGeriAlma G);

    /// <summary>Kolonları kurar — kapanan tutarın başlığı çalışmanın durumuna bağlı olduğundan her yüklemede yeniden kurulur.</summary>
    private void Kolonlar()
    {
        // True for the listed states, which pick the "Calismalar.Kapanacak" title; every other
        // state picks "Calismalar.Kapatilan". When _c is null the null-conditional gives null, the
        // pattern fails and the result is false, so the first build in OnInitializedAsync uses
        // "Kapatilan" until YukleAsync rebuilds the columns.
        var bekleyenmi = _c?.Durum is BorcTakip.Core.Calisma.CalismaDurumu.Onizleme
            or BorcTakip.Core.Calisma.CalismaDurumu.OnayBekliyor or BorcTakip.Core.Calisma.CalismaDurumu.Onaylandi
            or BorcTakip.Core.Calisma.CalismaDurumu.Reddedildi or BorcTakip.Core.Calisma.CalismaDurumu.PlanDegisti
            or BorcTakip.Core.Calisma.CalismaDurumu.SuresiDoldu;
        // .Value turns the header into a plain string fixed when the columns are built, so a
        // status change shows only after Kolonlar runs again.
        var kapanan = bekleyenmi ? L["Calismalar.Kapanacak"].Value : L["Calismalar.Kapatilan"].Value;

        // In every column, Text gives the shown string and Value the raw value given to the grid.
        // Numeric columns use SagSinif and sum in the footer. For the currency column both
        // delegates return the same formatted label, so the set filter lists "TL" or the code
        // number instead of raw codes.
        _cariKolon = new()
        {
            new() { Key = "kod",    Title = L["Detay.CariKodu"],  Width = "140px", Text = o => o.CariKodu,  Value = o => o.CariKodu },
            new() { Key = "unvan",  Title = L["Detay.Unvan"],      Text = o => o.CariUnvan, Value = o => o.CariUnvan },
            new() { Key = "doviz",  Title = L["Detay.Doviz"],      Width = "80px",  Filter = CalsalorColFilterKind.Set, Text = o => Doviz(o.Doviz), Value = o => Doviz(o.Doviz) },
            new() { Key = "islem",  Title = L["Detay.Islem"],      Width = "80px",  Type = GridColType.Number, Format = "N0", Aggregate = GridAggregate.Sum, Text = o => o.IslemSayisi.ToString(), Value = o => o.IslemSayisi, CssClass = SagSinif },
            new() { Key = "kapanan", Title = kapanan,              Width = "150px", Type = GridColType.Number, Format = "N2", Aggregate = GridAggregate.Sum, Text = o => CalismaGosterim.Para(o.KapatilanToplam), Value = o => o.KapatilanToplam, CssClass = SagSinif },
            new() { Key = "borc",   Title = L["Detay.KalanBorc"],   Width = "150px", Type = GridColType.Number, Format = "N2", Aggregate = GridAggregate.Sum, Text = o => CalismaGosterim.Para(o.KalanAcikBorc), Value = o => o.KalanAcikBorc, CssClass = SagSinif },
            new() { Key = "alacak", Title = L["Detay.KalanAlacak"], Width = "150px", Type = GridColType.Number, Format = "N2", Aggregate = GridAggregate.Sum, Text = o => CalismaGosterim.Para(o.KalanAcikAlacak), Value = o => o.KalanAcikAlacak, CssClass = SagSinif },
        };

        // Operation columns. The slip column shows "ModulNo/FisRef", for example 4 and 1234 give
        // "4/1234", and is empty when ModulNo is null. Null amount and remaining values show as
        // blank. The flag column's template picks a red badge for off-plan lines and a yellow one
        // for split lines, checking PlanDisi first exactly as Bayrak does. The title column is
        // hidden by default.
        _islemKolon = new()
        {
            new() { Key = "cari",   Title = L["Detay.CariKodu"], Width = "140px", Text = i => i.CariKodu, Value = i => i.CariKodu },
            new() { Key = "unvan",  Title = L["Detay.Unvan"],     DefaultHidden = true, Text = i => i.CariUnvan, Value = i => i.CariUnvan },
            new() { Key = "yon",    Title = L["Detay.Yon"],       Width = "90px",  Filter = CalsalorColFilterKind.Set, Text = i => YonMetni(i.Yon), Value = i => YonMetni(i.Yon) },
            new() { Key = "tarih",  Title = L["Detay.IslemTarihi"], Width = "120px", Type = GridColType.Date, Format = "dd.MM.yyyy", Filter = CalsalorColFilterKind.Date, Text = i => Tarih(i.IslemTarihi), Value = i => i.IslemTarihi, CssClass = "text-nowrap" },
            new() { Key = "vade",   Title = L["Detay.Vade"],       Width = "120px", Type = GridColType.Date, Format = "dd.MM.yyyy", Filter = CalsalorColFilterKind.Date, Text = i => Tarih(i.Vade), Value = i => i.Vade, CssClass = "text-nowrap" },
            new() { Key = "fis",    Title = L["Detay.ModulFis"], Width = "130px", Text = i => i.ModulNo is null ? "" : $"{i.ModulNo}/{i.FisRef}", Value = i => i.ModulNo is null ? "" : $"{i.ModulNo}/{i.FisRef}", CssClass = "text-nowrap tabular-nums" },
            new() { Key = "tutar",  Title = L["Detay.Tutar"],   Width = "140px", Type = GridColType.Number, Format = "N2", Text = i => i.Toplam is { } t ? CalismaGosterim.Para(t) : "", Value = i => i.Toplam, CssClass = SagSinif },
            new() { Key = "kapanan", Title = kapanan, Width = "140px", Type = GridColType.Number, Format = "N2", Text = i => CalismaGosterim.Para(i.KapananTutar), Value = i => i.KapananTutar, CssClass = SagSinif },
            new() { Key = "kalan",  Title = L["Detay.Kalan"],  Width = "140px", Type = GridColType.Number, Format = "N2", Text = i => i.KalanAcik is { } d ? CalismaGosterim.Para(d) : "", Value = i => i.KalanAcik, CssClass = SagSinif },
            new() { Key = "bayrak", Title = L["Detay.Bayrak"], Width = "120px", Filter = CalsalorColFilterKind.Set, Text = i => Bayrak(i), Value = i => Bayrak(i),
                Template = i => b => { b.OpenElement(0, "span"); b.AddAttribute(1, "class", i.PlanDisi ? "badge bg-danger-subtle text-danger-emphasis" : i.Bolunme ? "badge bg-warning-subtle text-warning-emphasis" : ""); b.AddContent(2, Bayrak(i)); b.CloseElement(); b.AddContent(3, " "); } },
        };

        // Problem columns. The status text comes from the "Satir.Durum." resource for each row's
        // status value, and a null Aciklama shows as an empty cell.
        _sorunKolon = new()
        {
            new() { Key = "kod",   Title = L["Detay.CariKodu"],  Width = "140px", Text = s => s.CariKodu, Value = s => s.CariKodu },
            new() { Key = "unvan", Title = L["Detay.Unvan"],        Text = s => s.CariUnvan, Value = s => s.CariUnvan },
            new() { Key = "ref",   Title = L["Detay.AlacakSatiri"], Width = "120px", Text = s => s.AlacakRef.ToString(), Value = s => s.AlacakRef, CssClass = "tabular-nums" },
            new() { Key = "durum", Title = L["Calismalar.Durum"], Width = "210px", Filter = CalsalorColFilterKind.Set, Text = s => L["Satir.Durum." + s.Durum].Value, Value = s => L["Satir.Durum." + s.Durum].Value },
            new() { Key = "neden", Title = L["Detay.Neden"],        Text = s => s.Aciklama ?? "", Value = s => s.Aciklama },
        };

        // Columns for the caris skipped in the plan. These rows come from _veri.Plan, not from the
        // report.
        _atlananKolon = new()
        {
            new() { Key = "kod",   Title = L["Detay.CariKodu"],  Width = "160px", Text = a => a.CariKodu, Value = a => a.CariKodu },
            new() { Key = "doviz", Title = L["Detay.Doviz"],      Width = "90px",  Filter = CalsalorColFilterKind.Set, Text = a => Doviz(a.Doviz), Value = a => Doviz(a.Doviz) },
            new() { Key = "neden", Title = L["Detay.Neden"],        Text = a => a.Neden, Value = a => a.Neden },
        };

        // Rollback columns over the flattened GeriSatir rows. The attempt number shows as "#1",
        // "#2" and so on but sorts on the int, and the restored-line counts are summed in the
        // footer.
        _geriKolon = new()
        {
            new() { Key = "deneme", Title = L["Detay.Deneme"],   Width = "90px", Type = GridColType.Number, Text = g => "#" + g.Deneme, Value = g => g.Deneme },
            new() { Key = "kod",    Title = L["Detay.CariKodu"], Width = "140px", Text = g => g.G.Cari.CariKodu, Value = g => g.G.Cari.CariKodu },
            new() { Key = "unvan",  Title = L["Detay.Unvan"],     Text = g => g.G.Cari.CariUnvan, Value = g => g.G.Cari.CariUnvan },
            new() { Key = "durum",  Title = L["Calismalar.Durum"], Width = "170px", Filter = CalsalorColFilterKind.Set, Text = g => L["Geri.Durum." + g.G.Durum].Value, Value = g => L["Geri.Durum." + g.G.Durum].Value },
            new() { Key = "geri",   Title = L["Detay.GeriAlinan"], Width = "110px", Type = GridColType.Number, Format = "N0", Aggregate = GridAggregate.Sum, Text = g => g.G.GeriAlinanSatir.ToString(), Value = g => g.G.GeriAlinanSatir, CssClass = SagSinif },
            new() { Key = "aciklama", Title = L["Detay.Aciklama"], Text = g => g.G.Aciklama ?? "", Value = g => g.G.Aciklama },
        };
    }

    /// <summary>
    /// Shared cell class for numeric columns: right-aligned, no wrapping, fixed-width digits.
    /// </summary>
    private const string SagSinif = "text-end text-nowrap tabular-nums";

    /// <summary>
    /// Markup is built by hand. Each call site keeps its own constant sequence number, which Blazor
    /// uses to match old and new output, so new calls need numbers of their own. Calls inside loops
    /// reuse the same numbers on each pass, as Blazor expects.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Browser title made of the application name and the page title joined by " · ".
        b.OpenComponent<PageTitle>(0);
        b.AddAttribute(1, "ChildContent", (RenderFragment)(t =>
        {
            t.AddContent(2, L["App.Ad"].Value);
            t.AddMarkupContent(3, " · ");
            t.AddContent(4, L["Detay.Baslik"].Value);
        }));
        b.CloseComponent();
        b.AddMarkupContent(5, "\r\n\r\n");

        // Outer dock container. It closes near the end, just before the reject modal, which sits
        // outside it.
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "calsalor-dock");

        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "calsalor-page-head");
        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "min-w-0");
        b.OpenElement(12, "h1");
        b.AddAttribute(13, "class", "calsalor-page-title text-truncate");
        b.OpenElement(14, "a");
        b.AddAttribute(15, "href", "calismalar");
        b.AddAttribute(16, "class", "btn btn-sm btn-outline-secondary me-2 align-middle");
        b.AddAttribute(17, "title", L["Detay.Liste"].Value);
        b.AddMarkupContent(18, "<i class=\"bi bi-arrow-left\"></i>");
        b.CloseElement();
        b.AddMarkupContent(19, "\r\n                ");
        // Shows the run's definition name once it is loaded, and the generic page title while
        // loading or when no run was found.
        b.AddContent(20, _c?.TanimAdi ?? L["Detay.Baslik"].Value);
        // The status badge needs a loaded run, so it is skipped while loading and when the run is
        // missing.
        if (_c is not null)
        {
            b.OpenElement(21, "span");
            b.AddAttribute(22, "class", "ms-2 align-middle fs-6");
            b.OpenComponent<KapamaDurumRozeti>(23);
            b.AddComponentParameter(24, "Durum", _c.Durum);
            b.CloseComponent();
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(25, "\r\n            ");
        b.OpenElement(26, "div");
        b.AddAttribute(27, "class", "calsalor-page-sub");
        b.AddContent(28, L["Detay.Alt"].Value);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // Exactly one of three states renders. _yukleniyor starts true, so the first render always
        // shows the spinner, even before OnParametersSetAsync has started loading.
        if (_yukleniyor)
        {
            b.OpenElement(29, "div");
            b.AddAttribute(30, "class", "text-body-secondary py-4");
            b.AddMarkupContent(31, "<span class=\"spinner-border spinner-border-sm me-2\"></span>");
            b.AddContent(32, L["Ortak.Yukleniyor"].Value);
            b.CloseElement();
        }
        else if (_c is null)
        {
            b.OpenElement(33, "div");
            b.AddAttribute(34, "class", "alert alert-warning py-2");
            // _hata holds the exception message from YukleAsync. When it is null the run simply
            // was not found, and the "Detay.Yok" text is shown.
            b.AddContent(35, _hata ?? L["Detay.Yok"].Value);
            b.CloseElement();
        }
        else
        {
            // Summary block of label/value pairs. Some pairs appear only when their data is
            // present.
            b.OpenElement(36, "section");
            b.AddAttribute(37, "class", "bt-ozet");
            b.AddAttribute(38, "data-testid", "calisma-ozet");
            b.OpenElement(39, "div");
            b.AddAttribute(40, "class", "bt-ozet__ogeler");

            b.OpenElement(41, "div");
            b.OpenElement(42, "span");
            b.AddContent(43, L["Calismalar.Tanim"].Value);
            b.CloseElement();
            b.OpenElement(44, "b");
            b.AddContent(45, _c.TanimAdi);
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(46, "\r\n                ");

            b.OpenElement(47, "div");
            b.OpenElement(48, "span");
            b.AddContent(49, L["Tanimlar.FirmaDonem"].Value);
            b.CloseElement();
            b.OpenElement(50, "b");
            b.AddAttribute(51, "class", "tabular-nums");
            // The firm is padded to three digits and the period to two, so firm 5 and period 1
            // show as "005 / 01".
            b.AddContent(52, $"{_c.Firma:000} / {_c.Donem:00}");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(53, "\r\n                ");

            b.OpenElement(54, "div");
            b.OpenElement(55, "span");
            b.AddContent(56, L["Calismalar.Tetik"].Value);
            b.AddContent(57, " / ");
            b.AddContent(58, L["Calismalar.Kip"].Value);
            b.CloseElement();
            b.OpenElement(59, "b");
            // Both texts come from resource keys built from the run's trigger and mode values.
            b.AddContent(60, L["Calisma.Tetik." + _c.Tetik].Value);
            b.AddMarkupContent(61, " · ");
            b.AddContent(62, L["Tanim.Uyg." + _c.Kip].Value);
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(63, "\r\n                ");

            b.OpenElement(64, "div");
            b.OpenElement(65, "span");
            b.AddContent(66, L["Calismalar.Kullanici"].Value);
            b.CloseElement();
            b.OpenElement(67, "b");
            b.AddContent(68, _c.Kullanici ?? "—");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(69, "\r\n                ");

            b.OpenElement(70, "div");
            b.OpenElement(71, "span");
            b.AddContent(72, L["Detay.Olusturma"].Value);
            b.CloseElement();
            b.OpenElement(73, "b");
            b.AddAttribute(74, "class", "tabular-nums");
            b.AddContent(75, Gosterim.Tarih(_c.Olusturma));
            b.CloseElement();
            b.CloseElement();

            // The deadline appears only while the run awaits approval and has a deadline. The
            // expired class is computed against the current time during rendering, so it only
            // changes when the page renders again.
            if (_c.Durum == BorcTakip.Core.Calisma.CalismaDurumu.OnayBekliyor && _c.OnaySonTarih is { } sonTarih)
            {
                b.OpenElement(76, "div");
                b.OpenElement(77, "span");
                b.AddContent(78, L["Detay.OnaySon"].Value);
                b.CloseElement();
                b.OpenElement(79, "b");
                b.AddAttribute(80, "class", "tabular-nums");
                b.AddContent(81, Gosterim.Tarih(sonTarih));
                b.AddContent(82, " ");
                b.OpenElement(83, "em");
                b.AddAttribute(84, "class", "bt-kalan d-block " + (CalismaGosterim.KalanSure(sonTarih, System.DateTimeOffset.Now).Doldu ? "bt-kalan--doldu" : ""));
                b.AddContent(85, Gosterim.KalanSure(L, sonTarih));
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }

            // Logo approval-process entry. With a URL it renders a link that opens in a new tab
            // with rel="noopener"; without one it renders plain text. The current step, or a
            // waiting text when the step is null, is added only while the run awaits approval.
            if (_c.LogoSurecId is { } surecId)
            {
                b.OpenElement(86, "div");
                b.AddAttribute(87, "data-testid", "logosurec-rozet");
                b.OpenElement(88, "span");
                b.AddContent(89, L["Detay.LogoSurec"].Value);
                b.CloseElement();
                b.OpenElement(90, "b");
                if (!string.IsNullOrEmpty(_c.LogoSurecUrl))
                {
                    b.OpenElement(91, "a");
                    b.AddAttribute(92, "href", _c.LogoSurecUrl);
                    b.AddAttribute(93, "target", "_blank");
                    b.AddAttribute(94, "rel", "noopener");
                    b.AddContent(95, L["Detay.LogoSurecSurec", surecId].Value);
                    b.AddMarkupContent(96, " <i class=\"bi bi-box-arrow-up-right\"></i>");
                    b.CloseElement();
                }
                else
                {
                    b.AddContent(97, L["Detay.LogoSurecSurec", surecId].Value);
                }
                if (_c.Durum == BorcTakip.Core.Calisma.CalismaDurumu.OnayBekliyor)
                {
                    b.OpenElement(98, "em");
                    b.AddAttribute(99, "class", "text-body-secondary fw-normal d-block");
                    b.AddContent(100, _c.LogoSurecAdim ?? L["Detay.LogoSurecBekliyor"].Value);
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();
            }

            // Approver and approval time, shown only once an approver is recorded.
            if (_c.Onaylayan is not null)
            {
                b.OpenElement(101, "div");
                b.OpenElement(102, "span");
                b.AddContent(103, L["Calismalar.Onaylayan"].Value);
                b.CloseElement();
                b.OpenElement(104, "b");
                b.AddContent(105, _c.Onaylayan);
                b.AddContent(106, " ");
                b.OpenElement(107, "em");
                b.AddAttribute(108, "class", "text-body-secondary fw-normal tabular-nums");
                b.AddContent(109, Gosterim.Tarih(_c.OnayZamani));
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }

            // Cari count and match count, shown as "cari / matches".
            b.OpenElement(110, "div");
            b.OpenElement(111, "span");
            b.AddContent(112, L["Calismalar.Cari"].Value);
            b.AddContent(113, " / ");
            b.AddContent(114, L["Calismalar.Eslesme"].Value);
            b.CloseElement();
            b.OpenElement(115, "b");
            b.AddAttribute(116, "class", "tabular-nums");
            b.AddContent(117, _c.CariSayisi);
            b.AddContent(118, " / ");
            b.AddContent(119, _c.EslesmeSayisi);
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(120, "\r\n                ");

            // Both the to-close and the closed totals are always shown here. The grid column
            // title, by contrast, shows only one of them depending on status.
            b.OpenElement(121, "div");
            b.OpenElement(122, "span");
            b.AddContent(123, L["Calismalar.Kapanacak"].Value);
            b.CloseElement();
            b.OpenElement(124, "b");
            b.AddAttribute(125, "class", "tabular-nums");
            b.AddContent(126, CalismaGosterim.Para(_c.KapanacakToplam));
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(127, "\r\n                ");

            b.OpenElement(128, "div");
            b.OpenElement(129, "span");
            b.AddContent(130, L["Calismalar.Kapatilan"].Value);
            b.CloseElement();
            b.OpenElement(131, "b");
            b.AddAttribute(132, "class", "tabular-nums");
            b.AddContent(133, CalismaGosterim.Para(_c.KapatilanToplam));
            b.CloseElement();
            b.CloseElement();

            // Links to the previous and next runs point back to this same route. When the router
            // keeps this component and only changes Id, the Id check in OnParametersSetAsync
            // starts a fresh load.
            if (_c.OncekiCalisma is { } onceki)
            {
                b.OpenElement(134, "div");
                b.OpenElement(135, "span");
                b.AddContent(136, L["Detay.Onceki"].Value);
                b.CloseElement();
                b.OpenElement(137, "b");
                b.OpenElement(138, "a");
                b.AddAttribute(139, "href", "calismalar/" + onceki);
                b.AddContent(140, L["Detay.Git"].Value);
                b.AddMarkupContent(141, " <i class=\"bi bi-arrow-up-right\"></i>");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }

            if (_c.SonrakiCalisma is { } sonraki)
            {
                b.OpenElement(142, "div");
                b.OpenElement(143, "span");
                b.AddContent(144, L["Detay.Sonraki"].Value);
                b.CloseElement();
                b.OpenElement(145, "b");
                b.OpenElement(146, "a");
                b.AddAttribute(147, "href", "calismalar/" + sonraki);
                b.AddContent(148, L["Detay.Git"].Value);
                b.AddMarkupContent(149, " <i class=\"bi bi-arrow-up-right\"></i>");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();

            // The note appears only when it has visible text; whitespace-only notes are skipped.
            if (!string.IsNullOrWhiteSpace(_c.Not))
            {
                b.OpenElement(150, "div");
                b.AddAttribute(151, "class", "bt-ozet__not");
                b.AddMarkupContent(152, "<i class=\"bi bi-chat-left-text me-2\"></i>");
                b.AddContent(153, _c.Not);
                b.CloseElement();
            }
            b.CloseElement();

            // The three reasons are computed once per render and shared between the disabled flag
            // and the tooltip of each button.
            b.OpenElement(154, "div");
            b.AddAttribute(155, "class", "bt-eylem");
            b.AddAttribute(156, "role", "toolbar");
            b.AddAttribute(157, "data-testid", "calisma-eylem");
            var onayNedeni = OnayNedeni();
            var geriAlNedeni = GeriAlNedeni();
            var yenidenNedeni = YenidenNedeni();

            // The tooltip sits on a wrapping span, so the reason can still show when the button
            // inside is disabled.
            b.OpenElement(158, "span");
            b.AddAttribute(159, "title", onayNedeni);
            b.OpenElement(160, "button");
            b.AddAttribute(161, "class", "btn btn-success");
            b.AddAttribute(162, "disabled", onayNedeni != null);
            // OnaylaAsync's task is returned to the EventCallback, and Blazor awaits it before
            // rendering again.
            b.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Islemci!.OnaylaAsync(_c)));
            b.AddAttribute(164, "data-testid", "eylem-onayla");
            // The helper's Aktif key, "onay:" plus the run Id, marks this action as running and
            // swaps the icon for a spinner. The other buttons use "geriAl:" plus the run Id and
            // "onizle:" plus the definition Id in the same way.
            if (Islemci?.Aktif == "onay:" + _c.Id)
            {
                b.AddMarkupContent(165, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
                b.AddContent(166, L["Islem.Calisiyor"].Value);
            }
            else
            {
                b.AddMarkupContent(167, "<i class=\"bi bi-check2-circle me-1\"></i>");
                b.AddContent(168, L["Islem.OnayBaslik"].Value);
            }
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(169, "\r\n            ");

            // Reject is allowed under the same rule as approve. Clicking only opens the modal; the
            // actual rejection runs from the modal's OnReddet with the entered reason.
            b.OpenElement(170, "span");
            b.AddAttribute(171, "title", onayNedeni);
            b.OpenElement(172, "button");
            b.AddAttribute(173, "class", "btn btn-outline-danger");
            b.AddAttribute(174, "disabled", onayNedeni != null);
            b.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _reddet = true; }));
            b.AddAttribute(176, "data-testid", "eylem-reddet");
            b.AddMarkupContent(177, "<i class=\"bi bi-x-circle me-1\"></i>");
            b.AddContent(178, L["Islem.Reddet"].Value);
            b.CloseElement();
            b.CloseElement();

            // Manual refresh is offered only for runs in a Logo approval process that still await
            // approval. It is disabled while a refresh is running or when the user lacks the Admin
            // or Operator role.
            if (_c.LogoSurecId is not null && _c.Durum == BorcTakip.Core.Calisma.CalismaDurumu.OnayBekliyor)
            {
                b.OpenElement(179, "span");
                b.AddAttribute(180, "title", L["Detay.DurumYenileIpucu"].Value);
                b.OpenElement(181, "button");
                b.AddAttribute(182, "class", "btn btn-outline-secondary");
                b.AddAttribute(183, "disabled", _yeniliyor || !_islem);
                b.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DurumYenileAsync));
                b.AddAttribute(185, "data-testid", "eylem-durum-yenile");
                if (_yeniliyor)
                    b.AddMarkupContent(186, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
                else
                    b.AddMarkupContent(187, "<i class=\"bi bi-arrow-repeat me-1\"></i>");
                b.AddContent(188, L["Detay.DurumYenile"].Value);
                b.CloseElement();
                b.CloseElement();
            }

            // Rollback button. It is enabled only when GeriAlNedeni returns null, which requires a
            // rollback-able status and the Admin role.
            b.OpenElement(189, "span");
            b.AddAttribute(190, "title", geriAlNedeni);
            b.OpenElement(191, "button");
            b.AddAttribute(192, "class", "btn btn-outline-danger");
            b.AddAttribute(193, "disabled", geriAlNedeni != null);
            b.AddAttribute(194, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Islemci!.GeriAlAsync(_c)));
            b.AddAttribute(195, "data-testid", "eylem-geri-al");
            if (Islemci?.Aktif == "geriAl:" + _c.Id)
            {
                b.AddMarkupContent(196, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
                b.AddContent(197, L["Islem.Calisiyor"].Value);
            }
            else
            {
                b.AddMarkupContent(198, "<i class=\"bi bi-arrow-counterclockwise me-1\"></i>");
                b.AddContent(199, L["Islem.GeriAl"].Value);
            }
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(200, "\r\n            ");

            // Re-preview works on the definition, not on the run. Its busy key therefore uses
            // TanimId, and _tanim must have been found.
            b.OpenElement(201, "span");
            b.AddAttribute(202, "title", yenidenNedeni);
            b.OpenElement(203, "button");
            b.AddAttribute(204, "class", "btn btn-outline-primary");
            b.AddAttribute(205, "disabled", yenidenNedeni != null);
            b.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Islemci!.OnizleAsync(_tanim)));
            b.AddAttribute(207, "data-testid", "eylem-onizle");
            if (Islemci?.Aktif == "onizle:" + _c.TanimId)
            {
                b.AddMarkupContent(208, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
                b.AddContent(209, L["Islem.Calisiyor"].Value);
            }
            else
            {
                b.AddMarkupContent(210, "<i class=\"bi bi-eye me-1\"></i>");
                b.AddContent(211, L["Islem.YenidenOnizle"].Value);
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            // A report error is shown above the tabs while the summary and buttons still render,
            // because the run itself did load.
            if (_raporHata != null)
            {
                b.OpenElement(212, "div");
                b.AddAttribute(213, "class", "alert alert-warning py-2 small text-break");
                b.AddContent(214, _raporHata);
                b.CloseElement();
            }

            // Tab headers come from Sekmeler. A click only sets _sekme, and the count badge
            // appears only when the count is above zero.
            b.OpenElement(215, "ul");
            b.AddAttribute(216, "class", "nav nav-tabs mb-3");
            b.AddAttribute(217, "role", "tablist");
            foreach (var (kod, ikon, adet) in Sekmeler())
            {
                b.OpenElement(218, "li");
                b.AddAttribute(219, "class", "nav-item");
                b.AddAttribute(220, "role", "presentation");
                b.OpenElement(221, "button");
                b.AddAttribute(222, "class", "nav-link " + (_sekme == kod ? "active" : ""));
                b.AddAttribute(223, "role", "tab");
                b.AddAttribute(224, "aria-selected", _sekme == kod ? "true" : "false");
                b.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _sekme = kod; }));
                b.AddAttribute(226, "data-sekme", kod);
                b.OpenElement(227, "i");
                b.AddAttribute(228, "class", "bi " + ikon + " me-1");
                b.CloseElement();
                b.AddContent(229, L["Detay.Sekme." + kod].Value);
                if (adet > 0)
                {
                    b.OpenElement(230, "span");
                    b.AddAttribute(231, "class", "badge rounded-pill text-bg-secondary ms-1");
                    b.AddContent(232, adet);
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();

            // All five panels are rendered on every render; only the active one lacks the
            // bt-tab--off class.
            b.OpenElement(233, "div");
            b.AddAttribute(234, "class", "bt-tabstack bt-tabstack--fill");

            b.OpenElement(235, "div");
            b.AddAttribute(236, "class", "bt-tab bt-tab--fill " + (_sekme == "cari" ? "" : "bt-tab--off"));
            // _rapor is null when the run has no data or building the report threw an exception.
            // The first three tabs then show the "Detay.VeriYok" text.
            if (_rapor is null)
            {
                b.OpenElement(237, "div");
                b.AddAttribute(238, "class", "text-body-secondary");
                b.AddContent(239, L["Detay.VeriYok"].Value);
                b.CloseElement();
            }
            else
            {
                b.OpenComponent<CalsalorGrid<CariOzeti>>(240);
                b.AddComponentParameter(241, "Items", _rapor.CariOzetleri);
                b.AddComponentParameter(242, "Columns", _cariKolon);
                b.AddComponentParameter(243, "GridKey", "calisma-cari");
                b.AddComponentParameter(244, "EnableGrouping", true);
                b.AddComponentParameter(245, "EnableExport", true);
                b.AddComponentParameter(246, "Fill", true);
                b.AddComponentParameter(247, "Title2", L["Detay.Sekme.cari"].Value);
                b.AddComponentParameter(248, "SearchPlaceholder", L["Calismalar.Ara"].Value);
                b.CloseComponent();
            }
            b.CloseElement();
            b.AddMarkupContent(249, "\r\n            ");

            b.OpenElement(250, "div");
            b.AddAttribute(251, "class", "bt-tab bt-tab--fill " + (_sekme == "islem" ? "" : "bt-tab--off"));
            if (_rapor is null)
            {
                b.OpenElement(252, "div");
                b.AddAttribute(253, "class", "text-body-secondary");
                b.AddContent(254, L["Detay.VeriYok"].Value);
                b.CloseElement();
            }
            else
            {
                b.OpenElement(255, "div");
                b.AddAttribute(256, "class", "calsalor-hint mb-2");
                b.AddMarkupContent(257, "<i class=\"bi bi-info-circle me-1\"></i>");
                b.AddContent(258, L["Detay.IslemToplamIpucu"].Value);
                b.CloseElement();
                b.AddMarkupContent(259, "\r\n                    ");
                b.OpenComponent<CalsalorGrid<IslemSatiri>>(260);
                // DefaultGroup "cari" refers to the Key of the first operation column, so rows
                // start grouped by cari code.
                b.AddComponentParameter(261, "Items", _rapor.Islemler);
                b.AddComponentParameter(262, "Columns", _islemKolon);
                b.AddComponentParameter(263, "GridKey", "calisma-islem");
                b.AddComponentParameter(264, "EnableGrouping", true);
                b.AddComponentParameter(265, "EnableExport", true);
                b.AddComponentParameter(266, "Fill", true);
                b.AddComponentParameter(267, "DefaultGroup", "cari");
                b.AddComponentParameter(268, "Title2", L["Detay.Sekme.islem"].Value);
                b.AddComponentParameter(269, "SearchPlaceholder", L["Calismalar.Ara"].Value);
                b.CloseComponent();
            }
            b.CloseElement();
            b.AddMarkupContent(270, "\r\n            ");

            b.OpenElement(271, "div");
            b.AddAttribute(272, "class", "bt-tab bt-tab--fill " + (_sekme == "sorun" ? "" : "bt-tab--off"));
            if (_rapor is null)
            {
                b.OpenElement(273, "div");
                b.AddAttribute(274, "class", "text-body-secondary");
                b.AddContent(275, L["Detay.VeriYok"].Value);
                b.CloseElement();
            }
            else
            {
                // A stop reason from the report is shown as a red alert above the problem grid.
                if (_rapor.DurmaNedeni is { } durmaNedeni)
                {
                    b.OpenElement(276, "div");
                    b.AddAttribute(277, "class", "alert alert-danger py-2 small");
                    b.OpenElement(278, "b");
                    b.AddContent(279, L["Detay.Durdu"].Value);
                    b.CloseElement();
                    b.AddContent(280, " ");
                    b.AddContent(281, durmaNedeni);
                    b.CloseElement();
                }
                b.OpenComponent<CalsalorGrid<SorunSatiri>>(282);
                b.AddComponentParameter(283, "Items", _rapor.Sorunlar);
                b.AddComponentParameter(284, "Columns", _sorunKolon);
                b.AddComponentParameter(285, "GridKey", "calisma-sorun");
                b.AddComponentParameter(286, "EnableGrouping", true);
                b.AddComponentParameter(287, "EnableExport", true);
                b.AddComponentParameter(288, "Fill", true);
                b.AddComponentParameter(289, "Title2", L["Detay.Sekme.sorun"].Value);
                b.AddComponentParameter(290, "SearchPlaceholder", L["Calismalar.Ara"].Value);
                b.CloseComponent();
            }
            b.CloseElement();
            b.AddMarkupContent(291, "\r\n            ");

            b.OpenElement(292, "div");
            b.AddAttribute(293, "class", "bt-tab bt-tab--fill " + (_sekme == "atlanan" ? "" : "bt-tab--off"));
            // This tab depends on _veri rather than _rapor, so skipped caris still show when
            // building the report failed.
            if (_veri is null)
            {
                b.OpenElement(294, "div");
                b.AddAttribute(295, "class", "text-body-secondary");
                b.AddContent(296, L["Detay.VeriYok"].Value);
                b.CloseElement();
            }
            else
            {
                b.OpenComponent<CalsalorGrid<AtlananCari>>(297);
                b.AddComponentParameter(298, "Items", _veri.Plan.Atlananlar);
                b.AddComponentParameter(299, "Columns", _atlananKolon);
                b.AddComponentParameter(300, "GridKey", "calisma-atlanan");
                b.AddComponentParameter(301, "EnableGrouping", true);
                b.AddComponentParameter(302, "EnableExport", true);
                b.AddComponentParameter(303, "Fill", true);
                b.AddComponentParameter(304, "Title2", L["Detay.Sekme.atlanan"].Value);
                b.AddComponentParameter(305, "SearchPlaceholder", L["Calismalar.Ara"].Value);
                b.CloseComponent();
            }
            b.CloseElement();
            b.AddMarkupContent(306, "\r\n            ");

            b.OpenElement(307, "div");
            b.AddAttribute(308, "class", "bt-tab bt-tab--fill " + (_sekme == "geri" ? "" : "bt-tab--off"));
            // _geriSatirlar becomes non-empty only in YukleAsync after _veri was set, so _veri is
            // non-null inside the else branch. An attempt with no caris adds no rows, so with only
            // such attempts this tab shows "Detay.GeriYok" even though the header counts them.
            if (_geriSatirlar.Count == 0)
            {
                b.OpenElement(309, "div");
                b.AddAttribute(310, "class", "text-body-secondary");
                b.AddContent(311, L["Detay.GeriYok"].Value);
                b.CloseElement();
            }
            else
            {
                // Numbers the attempts from 1 in the same way as the GeriSatir rows, then keeps
                // only stopped attempts. Each stopped attempt gets a warning with its number and
                // stop reason.
                foreach (var (deneme, geri) in (_veri.GeriAlmalar ?? []).Select((g, i) => (Deneme: i + 1, G: g)).Where(x => x.G.Durduruldu))
                {
                    b.OpenElement(312, "div");
                    b.AddAttribute(313, "class", "alert alert-warning py-2 small");
                    b.OpenElement(314, "b");
                    b.AddContent(315, string.Format(L["Detay.GeriDurdu"].Value, deneme));
                    b.CloseElement();
                    b.AddContent(316, " ");
                    b.AddContent(317, geri.DurmaNedeni);
                    b.CloseElement();
                }
                b.OpenComponent<CalsalorGrid<GeriSatir>>(318);
                b.AddComponentParameter(319, "Items", _geriSatirlar);
                b.AddComponentParameter(320, "Columns", _geriKolon);
                b.AddComponentParameter(321, "GridKey", "calisma-geri");
                b.AddComponentParameter(322, "EnableGrouping", true);
                b.AddComponentParameter(323, "EnableExport", true);
                b.AddComponentParameter(324, "Fill", true);
                b.AddComponentParameter(325, "Title2", L["Detay.Sekme.geri"].Value);
                b.AddComponentParameter(326, "SearchPlaceholder", L["Calismalar.Ara"].Value);
                b.CloseComponent();
                b.AddMarkupContent(327, "\r\n                    ");
                b.OpenElement(328, "div");
                b.AddAttribute(329, "class", "calsalor-hint mt-2");
                b.AddMarkupContent(330, "<i class=\"bi bi-info-circle me-1\"></i>");
                // Fixed hint: rollback restores amounts and lines but leaves Logo's match date and
                // history records, and split-then-merged lines may get new Logo reference numbers.
                b.AddContent(331, "Geri alma tutarları ve satırları eski hâline döndürür; Logo kapama tarihini (MATCHDATE) ve geçmiş (HISTORY) kaydını silmez. Bölünüp birleşen satırların Logo ref numarası değişebilir.");
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(332, "\r\n\r\n");

        // The reject modal is rendered in every state, outside the dock. With no run it gets an
        // empty name, and it stays closed because the reject button is then disabled.
        b.OpenComponent<ReddetModal>(333);
        b.AddComponentParameter(334, "Ad", _c?.TanimAdi ?? "");
        b.AddComponentParameter(335, "OnReddet", EventCallback.Factory.Create<string>(this, r => Islemci!.ReddetAsync(_c, r)));
        b.AddComponentParameter(336, "Open", _reddet);
        b.AddComponentParameter(337, "OpenChanged", EventCallback.Factory.Create<bool>(this, v => { _reddet = v; }));
        b.CloseComponent();
    }

    /// <summary>
    /// Runs once per component instance, before any data load. Admin implies the operator rights in
    /// _islem, and a user without a name passes a null _kullanici to the helper.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var auth = (await Auth.GetAuthenticationStateAsync()).User;
        _admin = auth.IsInRole("Admin");
        _islem = _admin || auth.IsInRole("Operator");
        _kullanici = auth.Identity?.Name;
        // The helper receives a re-render callback wrapped in InvokeAsync, so it can be called
        // outside the renderer's context, and it receives YukleAsync as a callback.
        Islemci = new KapamaIslemci(Panel, Depo, L, Nav, () => Onay!, () => Toast!, _kullanici, () => InvokeAsync(StateHasChanged), YukleAsync);
        // At this point _c is still null, so the columns get the "Kapatilan" title until
        // YukleAsync rebuilds them.
        Kolonlar();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Skips the load when parameters are set again with the already loaded Id.
        if (_yuklenen == Id) return;
        _yuklenen = Id;
        // A new run opens on the first tab with the spinner shown, so data from the previous run
        // is not shown during the load.
        _sekme = "cari";
        _yukleniyor = true;
        await YukleAsync();
    }

    /// <summary>
    /// Loads everything the page shows for the current Id. Errors and all derived fields are
    /// cleared right after fetching the run and before the not-found return, so nothing from an
    /// earlier run survives. An early return still runs the finally block, which clears the spinner
    /// and renders.
    /// </summary>
    private async Task YukleAsync()
    {
        try
        {
            _hata = null;
            _raporHata = null;
            _c = await Depo.GetirAsync(Id)!;
            _veri = null!;
            _rapor = null!;
            _tanim = null!;
            _geriSatirlar = new();
            if (_c is null) return;

            // Loads the full definition list and takes the first definition whose Id equals the
            // run's TanimId; FirstOrDefault gives null when none matches.
            var ozetler = await Tanimlar.ListeAsync();
            _tanim = ozetler.Select(x => x.Tanim).FirstOrDefault(t => t.Id == _c.TanimId)!;

            var veri = await Depo.VeriAsync(Id);
            _veri = veri!;
            if (_veri is not null)
            {
                // Sonucu olan çalışmanın raporu kaydedilmiş sonuçtan, sonucu olmayanınki plandan önizleme olarak üretilir.
                try
                {
                    // A report error is stored in _raporHata instead of reaching the outer catch,
                    // so the run still shows while its report tabs show "Detay.VeriYok".
                    if (_veri.Sonuc is not null) _rapor = KapamaRaporu.SonucOlustur(_veri.UygulamaSonucu());
                    else _rapor = KapamaRaporu.OnizlemeOlustur(_veri.Plan);
                }
                catch (Exception ex) { _raporHata = ex.Message; }

                // Flattens every attempt's caris into rows tagged with a 1-based attempt number.
                // For example, attempts with 3 and 2 caris give five rows numbered 1, 1, 1, 2, 2;
                // null GeriAlmalar gives an empty list.
                _geriSatirlar = (_veri.GeriAlmalar ?? []).SelectMany((g, i) => g.Cariler.Select(c => new GeriSatir(i + 1, c))).ToList();
            }
            // Rebuilt now that the run's status is known, so the closed-amount title matches it.
            // The not-found return above skips this.
            Kolonlar();
        }
        catch (Exception e) { _hata = e.Message; }
        finally { _yukleniyor = false; await InvokeAsync(StateHasChanged); }
    }

    /// <summary>Logo onay sürecinin durumunu yeniler, sonucu Calsalor.Blazor.CalsalorToast ile gösterir ve çalışmayı yeniden yükler.</summary>
    private async Task DurumYenileAsync()
    {
        // Does nothing without a loaded run, since the status call needs its Id.
        if (_c is null) return;
        // Because this runs as an event handler, Blazor renders after the first await, so the
        // spinner shows while the call is pending.
        _yeniliyor = true;
        try
        {
            var surec = await OnaySonuclari.DurumYenileAsync(_c.Id);
            // Only a non-null result with Sonuclandi true gives a success toast. A null result or
            // an unfinished process gives a 4-second info toast with the pending step name, or "—"
            // when that is missing.
            if (surec is { Sonuclandi: true })
                Toast?.ShowSuccess(L["Detay.DurumSonuclandi", surec.Durum].Value);
            else
                Toast?.Show(L["Detay.DurumDevam", surec?.BekleyenAdimAd ?? "—"].Value, CalsalorToastKind.Info, 4000);
        }
        catch (Exception ex)
        {
            // The error toast joins the fixed "Detay.DurumHata" text with the exception message.
            Toast?.ShowError(L["Detay.DurumHata"].Value + " " + ex.Message);
        }
        finally
        {
            // Cleared in finally so the button is enabled again even after an error, before the
            // reload starts.
            _yeniliyor = false;
        }
        // The run is reloaded after every outcome, including errors, so the summary and buttons
        // reflect the newest stored state.
        await YukleAsync();
    }

    /// <summary>Sekmeler: kod, ikon ve başlıktaki sayı.</summary>
    private IEnumerable<(string Kod, string Ikon, int Adet)> Sekmeler()
    {
        // Counts are 0 while the report or data is null. The rollback tab counts attempts, not the
        // flattened cari rows shown in its grid.
        yield return ("cari", "bi-people", _rapor?.CariOzetleri.Count ?? 0);
        yield return ("islem", "bi-list-ul", _rapor?.Islemler.Count ?? 0);
        yield return ("sorun", "bi-exclamation-triangle", _rapor?.Sorunlar.Count ?? 0);
        yield return ("atlanan", "bi-skip-forward", _veri?.Plan.Atlananlar.Count ?? 0);
        yield return ("geri", "bi-arrow-counterclockwise", _veri?.GeriAlmalar?.Count ?? 0);
    }

    /// <summary>
    /// Checks run in order and the first failing one gives the reason: the run must await approval,
    /// must not be inside a Logo approval process, the user needs the Admin or Operator role, and
    /// the helper must not be busy.
    /// </summary>
    private string? OnayNedeni()
    {
        if (_c?.Durum != BorcTakip.Core.Calisma.CalismaDurumu.OnayBekliyor)
            return L["Neden.OnayDurum"].Value;
        if (_c.LogoSurecId is { } s) return L["Neden.LogoSurecte", s].Value;
        if (!_islem) return L["Neden.Rol"].Value;
        return Islemci?.Mesgul == true ? L["Panel.Mesgul"].Value : null;
    }

    /// <summary>
    /// Status first, using CalismaGosterim.GeriAlinabilir; then only Admin may roll back; then the
    /// helper must not be busy.
    /// </summary>
    private string? GeriAlNedeni()
    {
        if (_c is null || !CalismaGosterim.GeriAlinabilir(_c.Durum))
            return L["Neden.GeriAlDurum"].Value;
        if (!_admin) return L["Neden.Admin"].Value;
        return Islemci?.Mesgul == true ? L["Panel.Mesgul"].Value : null;
    }

    /// <summary>
    /// Re-preview needs the matched definition, the Admin or Operator role and an idle helper, and
    /// does not look at the run's status.
    /// </summary>
    private string? YenidenNedeni()
    {
        if (_tanim is null) return L["Neden.TanimYok"].Value;
        if (!_islem) return L["Neden.Rol"].Value;
        return Islemci?.Mesgul == true ? L["Panel.Mesgul"].Value : null;
    }

    /// <summary>
    /// A null code gives an empty string, a code that DovizKodu.TlMi accepts gives "TL", and any
    /// other code shows as its number.
    /// </summary>
    private static string Doviz(int? d) => d is { } k ? (Erp.BorcKapama.DovizKodu.TlMi(k) ? "TL" : k.ToString()) : "";
    /// <summary>
    /// Null and DateTime.MinValue both show as empty; other dates use day.month.year.
    /// </summary>
    private static string Tarih(System.DateTime? t) => t is { } x && x > System.DateTime.MinValue ? x.ToString("dd.MM.yyyy") : "";
    /// <summary>
    /// Only the exact text "Borç" maps to the debt label; every other value, including empty, gets
    /// the receivable label.
    /// </summary>
    private string YonMetni(string y) => y == "Borç" ? L["Islem.Borc"].Value : L["Islem.Alacak"].Value;
    /// <summary>
    /// PlanDisi wins over Bolunme, so an off-plan split line shows only the off-plan label; a line
    /// with neither flag gives an empty string.
    /// </summary>
    private string Bayrak(IslemSatiri i) => !i.PlanDisi ? (i.Bolunme ? L["Islem.Bolunme"].Value : "") : L["Islem.PlanDisi"].Value;
}
