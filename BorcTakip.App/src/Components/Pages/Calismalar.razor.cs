/*
 * Renders an authorized page at /calismalar that loads KapamaCalismasi records from the injected
 * repository and shows them in a CalsalorGrid, where a row click or the action button opens that
 * record's detail route. OnInitializedAsync builds the column definitions before the first load.
 * BuildRenderTree then shows an error banner whenever _hata is set, a spinner while _liste is
 * still null, and the grid otherwise. The toolbar refresh button reruns YukleAsync. On failure,
 * YukleAsync keeps any list already loaded and stores the exception message. Status, trigger and
 * mode cells show localized text looked up from resource keys built from the record's values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BorcTakip.Core.Calisma;
using BorcTakip.Core.Tanimlar;
using BorcTakip.App.Components.Shared;
using BorcTakip.App.Resources;
using Calsalor.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

#pragma warning disable CA1505

namespace BorcTakip.App.Components.Pages;

/// <summary>
/// Kapama çalışmaları listesi (satır → ayrıntı).
/// </summary>
[Authorize]
[Route("/calismalar")]
public class Calismalar : ComponentBase
{
    /// <summary>
    /// Used only by Git, which passes a relative URI that is resolved against the app's base
    /// address.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IKapamaCalismaDeposu Depo { get; set; } = null!;
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;

    /// <summary>
    /// Null means no load has finished yet, which is what selects the spinner over the grid; once
    /// set, it never returns to null.
    /// </summary>
    private IReadOnlyList<KapamaCalismasi>? _liste;
    /// <summary>
    /// Message of the most recent failed load; a successful load clears it.
    /// </summary>
    private string? _hata;
    /// <summary>
    /// Starts empty and is filled by Kolonlar before the first load, so the grid never renders
    /// without columns.
    /// </summary>
    private List<CalsalorColumn<KapamaCalismasi>> _kolonlar = [];

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals, one per call site, which Blazor's render-tree
        // diffing relies on; a new call needs its own unused number rather than a reused or
        // computed one.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b =>
        {
            b.AddContent(2, L["App.Ad"].Value);
            b.AddMarkupContent(3, " · ");
            b.AddContent(4, L["Nav.Calismalar"].Value);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n\r\n");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "calsalor-dock");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "calsalor-page-head");
        builder.OpenElement(10, "div");
        builder.OpenElement(11, "h1");
        builder.AddAttribute(12, "class", "calsalor-page-title");
        builder.AddMarkupContent(13, "<i class=\"bi bi-journal-check me-2 text-secondary\"></i>");
        builder.AddContent(14, L["Calismalar.Baslik"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n            ");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "calsalor-page-sub");
        builder.AddContent(18, L["Calismalar.Alt"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The banner is rendered independently of the list branch, so after a failed refresh the
        // previously loaded grid stays visible under the message.
        if (_hata is not null)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "alert alert-danger py-2 small text-break");
            builder.AddContent(21, _hata);
            builder.CloseElement();
        }

        // The spinner appears only before the first load completes, because both paths of
        // YukleAsync leave _liste non-null.
        if (_liste is null)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "text-body-secondary py-4");
            builder.AddMarkupContent(24, "<span class=\"spinner-border spinner-border-sm me-2\"></span>");
            builder.AddContent(25, L["Ortak.Yukleniyor"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<CalsalorGrid<KapamaCalismasi>>(26);
            builder.AddComponentParameter(27, "Items", _liste);
            builder.AddComponentParameter(28, "Columns", _kolonlar);
            builder.AddComponentParameter(29, "GridKey", "calismalar");
            builder.AddComponentParameter(30, "EnableGrouping", true);
            builder.AddComponentParameter(31, "EnableExport", true);
            builder.AddComponentParameter(32, "Fill", true);
            // A row click goes through Git, which navigates to the detail page of the clicked
            // record.
            builder.AddComponentParameter(33, "OnRowClick",
                EventCallback.Factory.Create<KapamaCalismasi>(this, (KapamaCalismasi r) => Git(r)));
            builder.AddComponentParameter(34, "Title2", L["Calismalar.Baslik"].Value);
            builder.AddComponentParameter(35, "SearchPlaceholder", L["Calismalar.Ara"].Value);
            builder.AddAttribute(36, "ToolbarExtra", (RenderFragment)(b =>
            {
                b.OpenElement(37, "button");
                b.AddAttribute(38, "class", "btn btn-sm btn-outline-secondary");
                // The refresh button calls YukleAsync directly, and the callback's receiver is
                // this component, so the page re-renders after the task ends. _liste is not reset
                // to null beforehand, so the old rows stay on screen with no spinner during the
                // reload.
                b.AddAttribute(39, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(YukleAsync)));
                b.AddAttribute(40, "title", L["Ortak.Yenile"].Value);
                b.AddMarkupContent(41, "<i class=\"bi bi-arrow-clockwise me-1\"></i>");
                b.AddContent(42, L["Ortak.Yenile"].Value);
                b.CloseElement();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // The columns are built synchronously before the await, so they already exist by the time
        // _liste becomes non-null and the grid is rendered.
        Kolonlar();
        await YukleAsync();
    }

    private async Task YukleAsync()
    {
        try
        {
            // Passes null, 2000 and a default CancellationToken, so this call is never cancelled,
            // even if the user leaves the page mid-load.
            _liste = await Depo.ListeAsync(null, 2000, default);
            _hata = null;
        }
        catch (Exception ex)
        {
            // After a failed refresh, the earlier list is kept. After a failed first load, _liste
            // becomes empty instead, so an empty grid replaces the spinner and appears together
            // with the error.
            _liste ??= Array.Empty<KapamaCalismasi>();
            _hata = ex.Message;
        }
    }

    /// <summary>
    /// For example, an Id of 42 gives "calismalar/42".
    /// </summary>
    private void Git(KapamaCalismasi c) =>
        Nav.NavigateTo($"calismalar/{c.Id}");

    /// <summary>
    /// Takes its key from KapamaDurumRozeti.Anahtar, so the grid text and the badge component share
    /// one resource entry per status.
    /// </summary>
    private string DurumMetni(CalismaDurumu d) => L[KapamaDurumRozeti.Anahtar(d)].Value;
    /// <summary>
    /// The raw trigger string is appended to the key prefix. When no resource matches,
    /// IStringLocalizer returns the key name itself, so the cell shows the full key instead of
    /// staying blank.
    /// </summary>
    private string TetikMetni(string t) => L[$"Calisma.Tetik.{t}"].Value;
    /// <summary>
    /// The key uses the enum member's name, so renaming an UygulamaKipi member needs a matching
    /// resource entry.
    /// </summary>
    private string KipMetni(UygulamaKipi k) => L[$"Tanim.Uyg.{k}"].Value;

    /// <summary>
    /// Text is what the grid shows and Value is what it sorts, filters and sums on. For the firm
    /// column, Firma 5 and Donem 3 give the text "005 / 03" and the value 503, so rows sort by firm
    /// and then by period, as long as Donem stays below 100.
    /// </summary>
    private void Kolonlar() => _kolonlar =
    [
        new CalsalorColumn<KapamaCalismasi>
        {
            // Both Text and Value convert Olusturma to the local time zone of the process running
            // this code. Value keeps a DateTime so date sorting and filtering work on real dates,
            // not on the formatted string.
            Key = "tarih", Title = L["Calismalar.Tarih"].Value,
            Width = "150px", Type = GridColType.Date, Format = "dd.MM.yyyy HH:mm",
            Filter = CalsalorColFilterKind.Date,
            Text  = c => c.Olusturma.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            Value = c => c.Olusturma.ToLocalTime().DateTime,
            CssClass = "text-nowrap"
        },
        new CalsalorColumn<KapamaCalismasi>
        {
            Key = "tanim", Title = L["Calismalar.Tanim"].Value,
            Text  = c => c.TanimAdi, Value = c => c.TanimAdi
        },
        new CalsalorColumn<KapamaCalismasi>
        {
            Key = "firma", Title = L["Tanimlar.FirmaDonem"].Value, Width = "110px",
            Text  = c => $"{c.Firma:000} / {c.Donem:00}",
            Value = c => c.Firma * 100 + c.Donem,
            CssClass = "text-nowrap tabular-nums"
        },
        new CalsalorColumn<KapamaCalismasi>
        {
            Key = "tetik", Title = L["Calismalar.Tetik"].Value, Width = "110px",
            Filter = CalsalorColFilterKind.Set,
            Text  = c => TetikMetni(c.Tetik), Value = c => TetikMetni(c.Tetik)
        },
        new CalsalorColumn<KapamaCalismasi>
        {
            Key = "kip", Title = L["Calismalar.Kip"].Value, Width = "130px",
            Filter = CalsalorColFilterKind.Set,
            Text  = c => KipMetni(c.Kip), Value = c => KipMetni(c.Kip)
        },
        new CalsalorColumn<KapamaCalismasi>
        {
            Key = "durum", Title = L["Calismalar.Durum"].Value, Width = "170px",
            Filter = CalsalorColFilterKind.Set,
            FilterValue = c => DurumMetni(c.Durum),
            Text  = c => DurumMetni(c.Durum),
            Value = c => DurumMetni(c.Durum),
            Template = c => b =>
            {
                // The cell shows the badge component, while Text, Value and FilterValue all use
                // DurumMetni, so searching, filtering, grouping and export work on the same
                // localized label.
                b.OpenComponent<KapamaDurumRozeti>(43);
                b.AddComponentParameter(44, "Durum", c.Durum);
                b.CloseComponent();
                b.AddContent(45, " ");
            }
        },
        new CalsalorColumn<KapamaCalismasi>
        {
            Key = "cari", Title = L["Calismalar.Cari"].Value, Width = "80px",
            Type = GridColType.Number, Format = "N0", Aggregate = GridAggregate.Sum,
            Text  = c => c.CariSayisi.ToString(),
            Value = c => c.CariSayisi,
            CssClass = "text-end tabular-nums"
        },
        new CalsalorColumn<KapamaCalismasi>
        {
            Key = "eslesme", Title = L["Calismalar.Eslesme"].Value, Width = "90px",
            Type = GridColType.Number, Format = "N0", Aggregate = GridAggregate.Sum,
            Text  = c => c.EslesmeSayisi.ToString(),
            Value = c => c.EslesmeSayisi,
            CssClass = "text-end tabular-nums"
        },
        new CalsalorColumn<KapamaCalismasi>
        {
            Key = "kapanacak", Title = L["Calismalar.Kapanacak"].Value, Width = "140px",
            Type = GridColType.Number, Format = "N2", Aggregate = GridAggregate.Sum,
            Text  = c => CalismaGosterim.Para(c.KapanacakToplam),
            Value = c => c.KapanacakToplam,
            CssClass = "text-end text-nowrap tabular-nums"
        },
        new CalsalorColumn<KapamaCalismasi>
        {
            Key = "kapatilan", Title = L["Calismalar.Kapatilan"].Value, Width = "140px",
            Type = GridColType.Number, Format = "N2", Aggregate = GridAggregate.Sum,
            Text  = c => CalismaGosterim.Para(c.KapatilanToplam),
            Value = c => c.KapatilanToplam,
            CssClass = "text-end text-nowrap tabular-nums"
        },
        new CalsalorColumn<KapamaCalismasi>
        {
            Key = "kullanici", Title = L["Calismalar.Kullanici"].Value, Width = "120px",
            Text  = c => c.Kullanici ?? "", Value = c => c.Kullanici
        },
        new CalsalorColumn<KapamaCalismasi>
        {
            Key = "onaylayan", Title = L["Calismalar.Onaylayan"].Value, Width = "120px",
            Text  = c => c.Onaylayan ?? "", Value = c => c.Onaylayan
        },
        new CalsalorColumn<KapamaCalismasi>
        {
            Key = "not", Title = L["Calismalar.Not"].Value, DefaultHidden = true,
            Text  = c => c.Not ?? "", Value = c => c.Not
        },
        new CalsalorColumn<KapamaCalismasi>
        {
            Key = "aksiyon", Title = "", Width = "56px",
            ActionOnly = true, Gruplanabilir = false,
            Template = c => b =>
            {
                // The wrapper div exists to hold the stop-propagation flag for clicks inside the
                // action cell.
                b.OpenElement(46, "div");
                // Stops the button click from also reaching the row, which would otherwise fire
                // OnRowClick and call Git a second time.
                b.AddEventStopPropagationAttribute(47, "onclick", true);
                b.OpenElement(48, "button");
                b.AddAttribute(49, "class", "btn btn-sm btn-icon btn-outline-secondary");
                b.AddAttribute(50, "title", L["Calismalar.Ayrinti"].Value);
                // Navigates exactly as a row click does, through Git with this row's record.
                b.AddAttribute(51, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Git(c)));
                // Gives tests a fixed selector that does not depend on the localized title text.
                b.AddAttribute(52, "data-testid", "calisma-ayrinti");
                b.AddMarkupContent(53, "<i class=\"bi bi-info-circle\"></i>");
                b.CloseElement();
                b.CloseElement();
                b.AddContent(54, " ");
            }
        }
    ];
}
