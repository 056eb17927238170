/*
 * Lists an agent's past runs in a grid and shows the chosen run's details and output files in a
 * side drawer. On initialization it builds the column definitions, subscribes to the runner's
 * completion event and loads up to EnCok records from the store for IsKodu. A row click or the
 * per-row detail button calls Ac, which stores the record in _secili and reads its archive folder
 * into _dosyalar; a non-null _secili is what opens the drawer and shows the backdrop. A finished
 * run triggers Bitti, which reloads the list on the renderer's context and re-renders, and Dispose
 * removes that subscription.
 */
using Calsalor.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Erp.Ajan.Blazor.Resources;
using Erp.Ajan.Calisma;
using Erp.Ajan.Isler;
using Microsoft.Extensions.Localization;

namespace Erp.Ajan.Blazor;

/// <summary>
/// Ajan çalışma geçmişi: kayıtlı çalıştırmaları bir CALSALOR Grid'de listeler, bir kaydın ayrıntısını ve çıktı dosyalarını
/// yan panelde gösterir. Liste <see cref="AjanCalistirici.CalismaBitti"/>'yi dinler — böylece bir çalışma bittiğinde
/// liste kendiliğinden yenilenir.
/// </summary>
public class AjanCalismaGecmisi : ComponentBase, IDisposable
{
    /// <summary>Belirli bir ajanın geçmişi (<c>rapor:portal</c> gibi); boşsa hepsi.</summary>
    [Parameter] public string IsKodu { get; set; }

    /// <summary>Listelenen çalışma sayısı üst sınırı (Grid istemci tarafı — en çok bu kadar çekilip orada aranır/gruplanır).</summary>
    [Parameter] public int EnCok { get; set; } = 2000;

    /// <summary>Çıktı dosyalarının sunulduğu kök yol; bağlantılar <c>{ArsivYolu}/{Id}/{dosya}</c> biçiminde kurulur.</summary>
    [Parameter] public string ArsivYolu { get; set; } = "/ajan/arsiv";

    /// <summary>
    /// Calistirici serves two roles: it supplies the CalismaBitti event and it turns job codes into
    /// display names in IsAdi.
    /// </summary>
    [Inject] private AjanCalistirici Calistirici { get; set; }
    [Inject] private CalismaArsivi Arsiv { get; set; }
    [Inject] private ICalismaDeposu Depo { get; set; }
    [Inject] private IStringLocalizer<AjanMetinleri> L { get; set; }

    /// <summary>
    /// Starts empty because the grid can render before the awaited load in OnInitializedAsync
    /// completes; YukleAsync replaces the whole list each time.
    /// </summary>
    private IReadOnlyList<CalismaKaydi> _kayitlar = System.Array.Empty<CalismaKaydi>();
    /// <summary>
    /// Filled in OnInitializedAsync before its first await, so the columns are in place by the
    /// first render.
    /// </summary>
    private List<CalsalorColumn<CalismaKaydi>> _kolonlar = new();
    /// <summary>
    /// Null means the drawer is closed. Ac sets it, and both the backdrop click and the close
    /// button set it back to null.
    /// </summary>
    private CalismaKaydi _secili;
    /// <summary>
    /// Holds the file paths for the run in _secili. It is only replaced in Ac and is read only
    /// while _secili is non-null, so closing the drawer does not need to clear it.
    /// </summary>
    private IReadOnlyList<string> _dosyalar = System.Array.Empty<string>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "calsalor-dock");
        builder.OpenComponent<CalsalorGrid<CalismaKaydi>>(2);
        builder.AddComponentParameter(3, "Items", _kayitlar);
        builder.AddComponentParameter(4, "Columns", _kolonlar);
        // Each IsKodu value gets its own grid key, and null maps to "tumu". An empty string is not
        // null, so it yields "ajan-calisma-".
        builder.AddComponentParameter(5, "GridKey", "ajan-calisma-" + (IsKodu ?? "tumu"));
        builder.AddComponentParameter(6, "EnableGrouping", true);
        builder.AddComponentParameter(7, "EnableExport", true);
        builder.AddComponentParameter(8, "Fill", true);
        // The callback is bound to this component, so the component re-renders once Ac returns and
        // the drawer opens straight away.
        builder.AddComponentParameter(9, "OnRowClick", EventCallback.Factory.Create<CalismaKaydi>(this, Ac));
        builder.AddComponentParameter(10, "Title2", L["Gecmis.Baslik"].Value);
        builder.AddComponentParameter(11, "SearchPlaceholder", L["Gecmis.Ara"].Value);
        // The toolbar fragment uses its own sequence numbers (13–18). Its Refresh button calls
        // YukleAsync, and the event callback re-renders after the reload finishes.
        RenderFragment arac = t =>
        {
            t.OpenElement(13, "button");
            t.AddAttribute(14, "class", "btn btn-sm btn-outline-secondary");
            t.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, YukleAsync));
            t.AddAttribute(16, "title", L["Ortak.Yenile"].Value);
            t.AddMarkupContent(17, "<i class=\"bi bi-arrow-clockwise me-1\"></i>");
            t.AddContent(18, L["Ortak.Yenile"].Value);
            t.CloseElement();
        };
        // The grid component is still open at this point, so this attribute is passed to it as the
        // ToolbarExtra parameter.
        builder.AddAttribute(12, "ToolbarExtra", arac);
        builder.CloseComponent();
        builder.CloseElement();

        // The backdrop exists only while a record is selected. Clicking it clears the selection,
        // and the callback's re-render hides the drawer again.
        if (_secili is not null)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "calsalor-scrim");
            builder.AddAttribute(21, "style", "display:block");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _secili = null; }));
            builder.CloseElement();
        }

        // The drawer element is rendered every time and shown or hidden only through the "show"
        // class and the visibility style, so its markup stays in the DOM when closed.
        builder.OpenElement(23, "aside");
        builder.AddAttribute(24, "class", "offcanvas offcanvas-end ajan-cekmece " + (_secili is null ? "" : "show"));
        builder.AddAttribute(25, "style", "visibility:" + (_secili is null ? "hidden" : "visible"));
        builder.AddAttribute(26, "aria-label", L["Gecmis.Detay"].Value);

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "offcanvas-header border-bottom");
        builder.OpenElement(29, "h5");
        builder.AddAttribute(30, "class", "offcanvas-title");
        builder.AddContent(31, L["Gecmis.Detay"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n        ");
        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "type", "button");
        builder.AddAttribute(35, "class", "btn-close");
        builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _secili = null; }));
        builder.AddAttribute(37, "aria-label", L["Ortak.Kapat"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n    ");

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "offcanvas-body small");
        // The detail body is filled only when a record is selected; otherwise the drawer body
        // stays empty.
        var c = _secili;
        if (c is not null)
        {
            builder.OpenElement(41, "dl");
            builder.AddAttribute(42, "class", "row mb-3");

            builder.OpenElement(43, "dt");
            builder.AddAttribute(44, "class", "col-4");
            builder.AddContent(45, L["Gecmis.Is"].Value);
            builder.CloseElement();
            builder.OpenElement(46, "dd");
            builder.AddAttribute(47, "class", "col-8");
            builder.AddContent(48, IsAdi(c.IsKodu));
            builder.CloseElement();
            builder.AddMarkupContent(49, "\n                ");

            builder.OpenElement(50, "dt");
            builder.AddAttribute(51, "class", "col-4");
            builder.AddContent(52, L["Gecmis.Baslangic"].Value);
            builder.CloseElement();
            builder.OpenElement(53, "dd");
            builder.AddAttribute(54, "class", "col-8");
            // Baslangic is converted to the local time zone of the process that runs the component
            // and shown to the second, while the grid column shows only minutes.
            builder.AddContent(55, c.Baslangic.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"));
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n                ");

            builder.OpenElement(57, "dt");
            builder.AddAttribute(58, "class", "col-4");
            builder.AddContent(59, L["Gecmis.Sure"].Value);
            builder.CloseElement();
            builder.OpenElement(60, "dd");
            builder.AddAttribute(61, "class", "col-8");
            // Sure is optional. A duration of 83.27 seconds shows as "83.3 sn", or "83,3 sn" under
            // a culture that uses a comma as the decimal separator, and a missing duration shows
            // an em dash.
            builder.AddContent(62, c.Sure is { } s ? $"{s.TotalSeconds:N1} sn" : "—");
            builder.CloseElement();
            builder.AddMarkupContent(63, "\n                ");

            builder.OpenElement(64, "dt");
            builder.AddAttribute(65, "class", "col-4");
            builder.AddContent(66, L["Gecmis.Tetik"].Value);
            builder.CloseElement();
            builder.OpenElement(67, "dd");
            builder.AddAttribute(68, "class", "col-8");
            // The user name is appended after a middle dot only when Kullanici is set.
            builder.AddContent(69, TetikMetni(c.Tetik));
            builder.AddContent(70, " ");
            builder.AddContent(71, c.Kullanici is null ? "" : "· " + c.Kullanici);
            builder.CloseElement();
            builder.AddMarkupContent(72, "\n                ");

            builder.OpenElement(73, "dt");
            builder.AddAttribute(74, "class", "col-4");
            builder.AddContent(75, L["Gecmis.Durum"].Value);
            builder.CloseElement();
            builder.OpenElement(76, "dd");
            builder.AddAttribute(77, "class", "col-8");
            // Uses the same badge component as the grid's status column, so the colors match in
            // both places.
            builder.OpenComponent<AjanDurumRozeti>(78);
            builder.AddComponentParameter(79, nameof(AjanDurumRozeti.Durum), c.Durum);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(80, "\n                ");

            builder.OpenElement(81, "dt");
            builder.AddAttribute(82, "class", "col-4");
            builder.AddContent(83, L["Gecmis.Eposta"].Value);
            builder.CloseElement();
            builder.OpenElement(84, "dd");
            builder.AddAttribute(85, "class", "col-8");
            // A null e-mail status shows as an em dash, and an e-mail error is appended after a
            // dash only when one is present.
            builder.AddContent(86, EpostaMetni(c.EpostaDurumu));
            builder.AddContent(87, " ");
            builder.AddContent(88, c.EpostaHata is null ? "" : "— " + c.EpostaHata);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(89, "\n            ");

            builder.OpenElement(90, "p");
            builder.AddAttribute(91, "class", "fw-semibold");
            builder.AddContent(92, c.Ozet);
            builder.CloseElement();

            // The red alert appears only when the run recorded an error text.
            if (c.Hata is not null)
            {
                builder.OpenElement(93, "div");
                builder.AddAttribute(94, "class", "alert alert-danger py-2 text-break");
                builder.AddContent(95, c.Hata);
                builder.CloseElement();
            }

            // The pattern requires Degerler to be non-null and to have at least one entry, so the
            // table is skipped in both other cases.
            if (c.Degerler is { Count: > 0 })
            {
                builder.OpenElement(96, "table");
                builder.AddAttribute(97, "class", "table table-sm mb-3");
                builder.OpenElement(98, "tbody");
                foreach (var (ad, deger) in c.Degerler)
                {
                    builder.OpenElement(99, "tr");
                    builder.OpenElement(100, "th");
                    builder.AddAttribute(101, "class", "text-body-secondary fw-normal");
                    builder.AddContent(102, ad);
                    builder.CloseElement();
                    builder.OpenElement(103, "td");
                    builder.AddAttribute(104, "class", "tabular-nums");
                    builder.AddContent(105, deger);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(106, "h6");
            builder.AddAttribute(107, "class", "fw-semibold");
            builder.AddContent(108, L["Gecmis.Dosyalar"].Value);
            builder.CloseElement();

            // This message appears when the archive holds no files; the empty list below is still
            // rendered.
            if (_dosyalar.Count == 0)
            {
                builder.OpenElement(109, "div");
                builder.AddAttribute(110, "class", "text-body-secondary");
                builder.AddContent(111, L["Gecmis.DosyaYok"].Value);
                builder.CloseElement();
            }

            builder.OpenElement(112, "ul");
            builder.AddAttribute(113, "class", "list-unstyled mb-0");
            foreach (var yol in _dosyalar)
            {
                // Only the last path segment is kept, so the directory part returned by the
                // archive never reaches the page.
                var ad = System.IO.Path.GetFileName(yol);
                // Only the file name is used, escaped as a single URL segment. For example, "rapor
                // 1.html" becomes "/ajan/arsiv/{id}/rapor%201.html", the id written like its archive folder name.
                var adres = $"{ArsivYolu}/{c.Id:N}/{System.Uri.EscapeDataString(ad)}";
                builder.OpenElement(114, "li");
                builder.AddAttribute(115, "class", "d-flex align-items-center gap-2 py-1");
                builder.OpenElement(116, "i");
                // The extension match is case-sensitive, so "rapor.XLSX" gets the generic file
                // icon.
                builder.AddAttribute(117, "class", "bi " + (ad.EndsWith(".xlsx") ? "bi-file-earmark-excel text-success"
                    : ad.EndsWith(".html") ? "bi-filetype-html text-primary" : "bi-file-earmark"));
                builder.CloseElement();
                builder.AddMarkupContent(118, "\n                        ");
                builder.OpenElement(119, "span");
                builder.AddAttribute(120, "class", "flex-grow-1 text-truncate");
                builder.AddContent(121, ad);
                builder.CloseElement();
                // Only HTML outputs get a view link. It opens in a new tab, and rel=noopener stops
                // that tab from reaching this window.
                if (ad.EndsWith(".html"))
                {
                    builder.OpenElement(122, "a");
                    builder.AddAttribute(123, "class", "btn btn-sm btn-icon btn-outline-secondary");
                    builder.AddAttribute(124, "href", adres);
                    builder.AddAttribute(125, "target", "_blank");
                    builder.AddAttribute(126, "rel", "noopener");
                    builder.AddAttribute(127, "title", L["Gecmis.Ac"].Value);
                    builder.AddMarkupContent(128, "<i class=\"bi bi-eye\"></i>");
                    builder.CloseElement();
                }
                builder.OpenElement(129, "a");
                builder.AddAttribute(130, "class", "btn btn-sm btn-icon btn-outline-secondary");
                // The download link reuses the same address and adds indir=true to the query
                // string.
                builder.AddAttribute(131, "href", adres + "?indir=true");
                builder.AddAttribute(132, "title", L["Gecmis.Indir"].Value);
                builder.AddMarkupContent(133, "<i class=\"bi bi-download\"></i>");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Columns are built here rather than in a field initializer because their titles need the
    /// injected localizer.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _kolonlar = new()
        {
            new CalsalorColumn<CalismaKaydi>
            {
                // Text gives the minute-level display string, and Value exposes the start as a
                // local DateTime for the date-typed column.
                Key = "bas", Title = L["Gecmis.Baslangic"].Value, Width = "150px",
                Type = GridColType.Date, Format = "dd.MM.yyyy HH:mm", Filter = CalsalorColFilterKind.Date,
                Text = k => k.Baslangic.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                Value = k => k.Baslangic.LocalDateTime,
                CssClass = "text-nowrap"
            },
            new CalsalorColumn<CalismaKaydi>
            {
                Key = "is", Title = L["Gecmis.Is"].Value, Width = "170px",
                Filter = CalsalorColFilterKind.Set,
                Text = k => IsAdi(k.IsKodu)
            },
            new CalsalorColumn<CalismaKaydi>
            {
                Key = "durum", Title = L["Gecmis.Durum"].Value, Width = "120px",
                Filter = CalsalorColFilterKind.Set,
                Text = k => DurumMetni(k.Durum),
                Template = k => b =>
                {
                    // The template draws the badge, while the column's Text supplies the localized
                    // plain label for the set filter.
                    b.OpenComponent<AjanDurumRozeti>(134);
                    b.AddComponentParameter(135, nameof(AjanDurumRozeti.Durum), k.Durum);
                    b.CloseComponent();
                    b.AddContent(136, " ");
                }
            },
            new CalsalorColumn<CalismaKaydi> { Key = "ozet", Title = L["Gecmis.Ozet"].Value, Text = k => k.Ozet ?? "" },
            new CalsalorColumn<CalismaKaydi>
            {
                Key = "tetik", Title = L["Gecmis.Tetik"].Value, Width = "110px",
                Filter = CalsalorColFilterKind.Set,
                Text = k => TetikMetni(k.Tetik)
            },
            new CalsalorColumn<CalismaKaydi>
            {
                Key = "eposta", Title = L["Gecmis.Eposta"].Value, Width = "130px",
                Filter = CalsalorColFilterKind.Set,
                Text = k => EpostaMetni(k.EpostaDurumu)
            },
            new CalsalorColumn<CalismaKaydi>
            {
                Key = "sure", Title = L["Gecmis.Sure"].Value, Width = "90px",
                Type = GridColType.Number, DefaultHidden = true,
                Text = k => k.Sure is { } s ? s.TotalSeconds.ToString("N1") : "",
                Value = k => k.Sure?.TotalSeconds
            },
            new CalsalorColumn<CalismaKaydi> { Key = "kul", Title = L["Gecmis.Kullanici"].Value, Width = "120px", DefaultHidden = true, Text = k => k.Kullanici ?? "" },
            new CalsalorColumn<CalismaKaydi>
            {
                Key = "detay", Title = "", Width = "48px", ActionOnly = true, Gruplanabilir = false,
                Template = k => b =>
                {
                    // The detail button opens the same drawer as a row click.
                    b.OpenElement(137, "button");
                    b.AddAttribute(138, "class", "btn btn-sm btn-icon btn-outline-secondary");
                    b.AddAttribute(139, "title", L["Gecmis.Detay"].Value);
                    b.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ac(k)));
                    // Stopping propagation keeps this click from also reaching enclosing elements
                    // such as the row.
                    b.AddEventStopPropagationAttribute(141, "onclick", true);
                    b.AddMarkupContent(142, "<i class=\"bi bi-info-circle\"></i>");
                    b.CloseElement();
                    b.AddContent(143, " ");
                }
            }
        };

        // The subscription is made before the first load, and Dispose removes it.
        Calistirici.CalismaBitti += Bitti;
        await YukleAsync();
    }

    /// <summary>
    /// The load does not re-render by itself. Callers depend either on an event callback's
    /// automatic re-render or, as in Bitti, on an explicit StateHasChanged.
    /// </summary>
    private async Task YukleAsync() =>
        _kayitlar = await Depo.SonAsync(IsKodu, EnCok);

    /// <summary>
    /// The runner may raise the event outside the renderer's context, so InvokeAsync moves the
    /// reload there. StateHasChanged is needed because this path is not an event callback.
    /// </summary>
    private void Bitti(CalismaKaydi k) => InvokeAsync(async () => { await YukleAsync(); StateHasChanged(); });

    /// <summary>
    /// The selection is set before the archive is read synchronously, and the render that follows
    /// then shows both the record and its files.
    /// </summary>
    private void Ac(CalismaKaydi k)
    {
        _secili = k;
        _dosyalar = Arsiv.Dosyalar(k.ArsivKlasoru);
    }

    /// <summary>
    /// Falls back to the raw code when the runner does not know the job, so records of removed jobs
    /// still show something.
    /// </summary>
    private string IsAdi(string kod) => Calistirici.Bul(kod)?.Ad ?? kod;

    /// <summary>
    /// Looks up "Durum." plus the value and shows the raw value when no resource exists; for
    /// example, "Suruyor" without a resource entry is shown as "Suruyor".
    /// </summary>
    private string DurumMetni(string d) =>
        !L["Durum." + d].ResourceNotFound ? L["Durum." + d].Value : d;

    /// <summary>
    /// Unlike the other helpers, this one has no fallback, so a missing resource shows whatever the
    /// localizer returns for the key "Tetik.{name}".
    /// </summary>
    private string TetikMetni(Tetik t) => L["Tetik." + t.ToString()].Value;

    /// <summary>
    /// Null shows an em dash; otherwise the value is looked up under "EpostaDurum." and the raw
    /// value is used when no resource exists.
    /// </summary>
    private string EpostaMetni(string d) =>
        d is null ? "—" : !L["EpostaDurum." + d].ResourceNotFound ? L["EpostaDurum." + d].Value : d;

    /// <summary>
    /// Unsubscribing stops the runner from holding and calling a component that has been removed.
    /// </summary>
    public void Dispose() => Calistirici.CalismaBitti -= Bitti;
}
