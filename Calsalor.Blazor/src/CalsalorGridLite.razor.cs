/*
 * A generic Blazor grid that renders a toolbar (search box, optional extra content, column
 * visibility menu), a sortable header row, an optional per-column filter row, a virtualized body
 * and a count footer. Search, column filter, set selection, sort and popup state all live in
 * private fields that the event handlers change. On each render, View passes that state to
 * CalsalorGridEngine.Filter and then Sort, so no filtered result is kept between renders.
 * OnParametersSet hides default-hidden columns once and re-syncs set selections with the current
 * Items on every parameter change. After each render, JS interop enables the table and installs or
 * removes an outside-click listener that calls ClosePopups while a popup is open; Dispose removes
 * that listener and releases the object reference.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;

namespace Calsalor.Blazor;

/// <para>Sade ve <b>virtualize</b> edilmiş (sanal kaydırma) grid. Kütüphane saf Blazor kalır —
/// veri/yerelleştirme dışarıdan gelir.</para>
/// <para>İş kuralları (filtrele/sırala/topla/kolon arama) CalsalorGridEngine’e paylaşılır; bu bileşen kolon
/// resolver, HTML tablo + sanal kaydırma (Items/View) ve kendi arayüzündeki popup’ları içerir.</para>
/// <para>Kullanım: <c>&lt;CalsalorGridLite TItem="Customer" Items="_list" Columns="_cols" /&gt;</c></para>
public class CalsalorGridLite<TItem> : ComponentBase, IDisposable
{
    /// <summary>
    /// A fixed tr-TR culture used by CellText whenever a column has a Format, independent of the
    /// current thread culture.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    // ── Veri & kolonlar ──
    [Parameter, EditorRequired] public IReadOnlyList<TItem> Items { get; set; } = Array.Empty<TItem>();
    [Parameter, EditorRequired] public IReadOnlyList<CalsalorColumn<TItem>> Columns { get; set; } = Array.Empty<CalsalorColumn<TItem>>();
    /// <summary>
    /// Rendered inside its own wrapper div in the toolbar only when it is non-null.
    /// </summary>
    [Parameter] public RenderFragment? Toolbar { get; set; }          // izin verilen ek (ör. silinenleri göster)
    /// <summary>
    /// Invoked from every data row's click; rows show a pointer cursor only when a delegate is
    /// attached.
    /// </summary>
    [Parameter] public EventCallback<TItem> OnRowClick { get; set; }

    // ── Yerelleştirme (varsayılan TR; dışarıdan override: L_* parametreleri) ──
    [Parameter] public string SearchPlaceholder { get; set; } = "Ara...";
    [Parameter] public string GridKey { get; set; } = "gridlite";
    [Parameter] public string L_Columns { get; set; } = "Kolonlar";
    [Parameter] public string L_Filter { get; set; } = "Ara";
    [Parameter] public string L_All { get; set; } = "Tümü";
    [Parameter] public string L_Empty { get; set; } = "(boş)";
    [Parameter] public string L_Records { get; set; } = "kayıt";

    // ── İstemci tarafı durum ──
    private string _search = "";
    /// <summary>
    /// Holds the ResolvedKey of every hidden column. Ordinal comparison means keys differing only
    /// in case count as different columns.
    /// </summary>
    private readonly HashSet<string> _hidden = new(StringComparer.Ordinal);
    /// <summary>
    /// Column text filters by key. Only trimmed, non-empty values are stored, so a missing key
    /// means that column is not filtered.
    /// </summary>
    private readonly Dictionary<string, string> _colFilters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-column checkbox selections for Set filters; resynced with the distinct values in
    /// OnParametersSet and passed to the engine as a snapshot.
    /// </summary>
    private readonly CalsalorSetSelectionState _sets = new();
    /// <summary>
    /// Ordered sort keys: list position is sort priority and desc marks descending order.
    /// </summary>
    private readonly List<(string key, bool desc)> _sorts = new();
    /// <summary>
    /// At most one popup is open at a time, because ToggleSetOpen and KolonMenuAcKapa each clear
    /// the other popup's flag.
    /// </summary>
    private bool _colMenu;
    private string? _openSet;
    /// <summary>
    /// Guards the one-time application of DefaultHidden so later parameter updates do not undo the
    /// user's column toggles.
    /// </summary>
    private bool _defaultsApplied;

    // ── JS interop (tablo etkinleştirme + dış tıklamayla popup kapatma) ──
    [Inject] private IJSRuntime JS { get; set; } = null!;
    private ElementReference _root;
    /// <summary>
    /// Target element for every calsalorGrid JS call, including the enable call and the dismiss
    /// listener setup and cleanup.
    /// </summary>
    private ElementReference _tableRef;
    /// <summary>
    /// Created lazily the first time a popup opens, reused afterwards, and disposed in Dispose.
    /// </summary>
    private DotNetObjectReference<CalsalorGridLite<TItem>>? _selfRef;
    /// <summary>
    /// True while the JS outside-click listener is installed, so JS is called only when the
    /// open/closed state changes.
    /// </summary>
    private bool _menuDinleniyor;

    /// <summary>
    /// Columns that carry data; action-only columns are excluded from the column menu, engine specs
    /// and the search text.
    /// </summary>
    private IEnumerable<CalsalorColumn<TItem>> DataCols => Columns.Where(c => !c.ActionOnly);
    /// <summary>
    /// Unlike DataCols this includes action-only columns unless they are hidden; a new list is
    /// built on each access.
    /// </summary>
    private List<CalsalorColumn<TItem>> VisibleCols => Columns.Where(c => !_hidden.Contains(c.ResolvedKey)).ToList();
    /// <summary>
    /// The filter row appears only if at least one data column has a non-Date filter.
    /// </summary>
    private bool _hasFilters => Columns.Any(c => !c.ActionOnly && c.Filter != CalsalorColFilterKind.Date);

    /// <summary>
    /// Sequence numbers are literal constants so Blazor's diff can match elements across renders;
    /// elements emitted inside loops reuse the same numbers on each iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "calsalor-grid");
        // The grid key is written to the DOM and also passed to calsalorGrid.enable.
        builder.AddAttribute(2, "data-grid-key", GridKey);
        builder.AddElementReferenceCapture(3, r => _root = r);

        // ── Araç çubuğu: arama, ek içerik, kolon menüsü ──
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "calsalor-grid-toolbar calsalor-noprint");

        builder.OpenElement(6, "input");
        builder.AddAttribute(7, "type", "search");
        builder.AddAttribute(8, "class", "calsalor-input calsalor-input--sm");
        builder.AddAttribute(9, "style", "max-width:260px");
        builder.AddAttribute(10, "placeholder", SearchPlaceholder);
        builder.AddAttribute(11, "value", _search);
        // Every keystroke replaces _search, and the re-render that follows the handler recomputes
        // View with the new text.
        builder.AddAttribute(12, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearch));
        builder.CloseElement();

        if (Toolbar is not null)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "calsalor-row calsalor-gap-2");
            builder.AddContent(15, Toolbar);
            builder.CloseElement();
        }

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "calsalor-dd calsalor-ms-auto");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "calsalor-btn calsalor-btn--sm");
        builder.AddAttribute(21, "data-calsalor-kolonlar");
        builder.AddAttribute(22, "aria-haspopup", "true");
        // Mirrors _colMenu so assistive technology sees the menu state.
        builder.AddAttribute(23, "aria-expanded", _colMenu ? "true" : "false");
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KolonMenuAcKapa));
        builder.AddContent(25, L_Columns);
        builder.AddMarkupContent(26, " ▾");
        builder.CloseElement();

        if (_colMenu)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "calsalor-grid-pop");
            builder.AddAttribute(29, "style", "right:0;left:auto");
            // Only data columns are listed, so action-only columns cannot be shown or hidden from
            // this menu; only DefaultHidden can hide them.
            foreach (var col in DataCols)
            {
                // Copied into a local per iteration so each checkbox lambda toggles its own
                // column.
                var key = col.ResolvedKey;
                builder.OpenElement(30, "label");
                builder.AddAttribute(31, "class", "dropdown-item calsalor-row calsalor-gap-2");
                builder.OpenElement(32, "input");
                builder.AddAttribute(33, "type", "checkbox");
                builder.AddAttribute(34, "checked", !_hidden.Contains(key));
                builder.AddAttribute(35, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleCol(key)));
                builder.CloseElement();
                builder.AddContent(36, " ");
                builder.AddContent(37, col.Title);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement(); // calsalor-dd
        builder.CloseElement(); // toolbar

        // ── Tablo ──
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "calsalor-grid-scroll");
        builder.OpenElement(41, "table");
        builder.AddAttribute(42, "class", "calsalor-grid-table");
        builder.AddElementReferenceCapture(43, r => _tableRef = r);

        builder.OpenElement(44, "thead");

        // Başlık satırı: tıkla sırala, Shift ile çoklu sıralama
        builder.OpenElement(45, "tr");
        builder.AddAttribute(46, "class", "calsalor-head-row");
        foreach (var col in VisibleCols)
        {
            var key = col.ResolvedKey;
            builder.OpenElement(47, "th");
            builder.AddAttribute(48, "data-col", key);
            builder.AddAttribute(49, "style", col.Width == null ? "" : "width:" + col.Width);
            // Action-only headers get no sortable class, and number columns are right-aligned to
            // match their cells.
            builder.AddAttribute(50, "class", (col.ActionOnly ? "" : "calsalor-sortable") + " " + (col.Type == GridColType.Number ? "calsalor-text-end" : ""));
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) =>
            {
                // Action-only headers ignore clicks; holding Shift adds or flips a key in the
                // multi-column sort instead of replacing the sort.
                if (!col.ActionOnly) OnSort(key, e.ShiftKey);
            }));
            builder.AddContent(52, col.Title);
            builder.AddContent(53, " ");
            builder.AddContent(54, SortIndicator(key));
            builder.CloseElement();
        }
        builder.CloseElement();

        // Filtre satırı: metin kutusu ya da set (çoklu seçim) popup’ı
        if (_hasFilters)
        {
            builder.OpenElement(55, "tr");
            builder.AddAttribute(56, "class", "calsalor-filter-row calsalor-noprint");
            foreach (var col in VisibleCols)
            {
                var key = col.ResolvedKey;
                builder.OpenElement(57, "th");
                // Marks the header cell whose set popup is open; a null class value leaves the
                // attribute out.
                builder.AddAttribute(58, "class", _openSet == key ? "calsalor-th-pop-open" : null);
                // Action-only and Date-filter columns still get an empty th so the filter row
                // stays aligned with the header row.
                if (!col.ActionOnly && col.Filter != CalsalorColFilterKind.Date)
                {
                    if (col.Filter == CalsalorColFilterKind.Set)
                    {
                        // Distinct values are recomputed from all Items on every render. If
                        // IsNarrowing reports no narrowing, the button shows L_Filter in normal
                        // style; otherwise it shows a count, for example 3/5 when 3 of 5 distinct
                        // values are checked, in primary style.
                        var selected = _sets.SelectedCount(key);
                        var values = CalsalorGridEngine.DistinctSetValues(Items, col.FilterValueOf);
                        var allSelected = !CalsalorSetSelectionState.IsNarrowing(selected, values.Count);

                        builder.OpenElement(59, "div");
                        builder.AddAttribute(60, "class", "calsalor-dd calsalor-setfilter");
                        builder.AddAttribute(61, "data-set-filter", key);

                        builder.OpenElement(62, "button");
                        builder.AddAttribute(63, "type", "button");
                        builder.AddAttribute(64, "class", "calsalor-btn calsalor-btn--sm calsalor-w-100 calsalor-row calsalor-between calsalor-gap-1 " + (allSelected ? "" : "calsalor-btn--primary calsalor-setfilter--active"));
                        // Stops the click from bubbling to ancestor elements in the DOM while the
                        // Blazor handler below still runs.
                        builder.AddEventStopPropagationAttribute(65, "onclick", true);
                        builder.AddAttribute(66, "aria-haspopup", "true");
                        builder.AddAttribute(67, "aria-expanded", _openSet == key ? "true" : "false");
                        builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSetOpen(key)));
                        builder.OpenElement(69, "span");
                        builder.AddAttribute(70, "class", "calsalor-truncate");
                        builder.AddContent(71, allSelected ? L_Filter : $"{selected}/{values.Count}");
                        builder.CloseElement();
                        builder.AddMarkupContent(72, " ");
                        builder.AddMarkupContent(73, "<span aria-hidden=\"true\">▾</span>");
                        builder.CloseElement();

                        // The list is rendered only for the single column whose key equals
                        // _openSet.
                        if (_openSet == key)
                        {
                            builder.OpenElement(74, "div");
                            // Columns in the left half of the visible columns open their popup
                            // left-aligned.
                            builder.AddAttribute(75, "class", "calsalor-grid-pop calsalor-setfilter-pop " + (PopAlignLeft(key) ? "calsalor-pop-l" : null));
                            // Clicks inside the popup also stop propagating, so checking boxes
                            // does not bubble further up the DOM.
                            builder.AddEventStopPropagationAttribute(76, "onclick", true);

                            builder.OpenElement(77, "label");
                            builder.AddAttribute(78, "class", "dropdown-item calsalor-row calsalor-gap-2 calsalor-setfilter-all");
                            builder.OpenElement(79, "input");
                            builder.AddAttribute(80, "type", "checkbox");
                            // The All box is checked when the selection does not narrow, and it
                            // toggles through ToggleSetAll.
                            builder.AddAttribute(81, "checked", allSelected);
                            builder.AddAttribute(82, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleSetAll(key)));
                            builder.CloseElement();
                            builder.AddContent(83, " ");
                            builder.AddContent(84, L_All);
                            builder.CloseElement();

                            builder.OpenElement(86, "div");
                            builder.AddAttribute(87, "class", "calsalor-setfilter-list");
                            foreach (var v in values)
                            {
                                builder.OpenElement(88, "label");
                                builder.AddAttribute(89, "class", "dropdown-item calsalor-row calsalor-gap-2");
                                builder.OpenElement(90, "input");
                                builder.AddAttribute(91, "type", "checkbox");
                                builder.AddAttribute(92, "checked", _sets.IsSelected(key, v));
                                // v is a per-iteration loop variable, so each checkbox toggles its
                                // own value.
                                builder.AddAttribute(93, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleSetValue(key, v)));
                                builder.CloseElement();
                                builder.AddMarkupContent(94, " ");
                                builder.OpenElement(95, "span");
                                builder.AddAttribute(96, "class", "calsalor-truncate");
                                // An empty-string value is shown with the L_Empty label rather
                                // than as a blank line.
                                builder.AddContent(97, v.Length == 0 ? L_Empty : v);
                                builder.CloseElement();
                                builder.CloseElement();
                            }
                            builder.CloseElement(); // list
                            builder.CloseElement(); // pop
                        }
                        builder.CloseElement(); // calsalor-dd
                    }
                    else
                    {
                        builder.OpenElement(98, "input");
                        builder.AddAttribute(99, "class", "calsalor-input calsalor-input--sm");
                        builder.AddAttribute(100, "placeholder", L_Filter);
                        // A column without an entry in _colFilters shows an empty box.
                        builder.AddAttribute(101, "value", _colFilters.TryGetValue(key, out var current) ? current : "");
                        builder.AddAttribute(102, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => OnColFilter(key, e)));
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement(); // thead

        // Gövde: sanal kaydırma ile yalnızca görünen satırlar çizilir
        builder.OpenElement(104, "tbody");
        // View is evaluated once for the body; the column list is captured here and used by every
        // row template call.
        var rows = View;
        var cols = VisibleCols;
        RenderFragment<TItem> rowTemplate = row => rb =>
        {
            rb.OpenElement(110, "tr");
            rb.AddAttribute(111, "class", "calsalor-data-row");
            // Every row gets the click handler; with no delegate attached, InvokeAsync completes
            // without doing anything.
            rb.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRowClick.InvokeAsync(row)));
            rb.AddAttribute(113, "style", OnRowClick.HasDelegate ? "cursor:pointer" : "");
            foreach (var c in cols)
            {
                rb.OpenElement(114, "td");
                rb.AddAttribute(115, "class", c.CssClass + " " + (c.Type == GridColType.Number ? "calsalor-text-end" : ""));
                // A column Template takes precedence over the formatted text from CellText.
                if (c.Template is not null) rb.AddContent(116, c.Template(row));
                else rb.AddContent(117, CellText(row, c));
                rb.CloseElement();
            }
            rb.CloseElement();
        };
        // Virtualize renders only the rows in view, using a 34px row height estimate and tr
        // spacers so the spacers stay valid inside tbody.
        builder.OpenComponent<Virtualize<TItem>>(105);
        builder.AddComponentParameter(106, nameof(Virtualize<TItem>.Items), rows);
        builder.AddComponentParameter(107, nameof(Virtualize<TItem>.ItemSize), 34f);
        builder.AddComponentParameter(108, nameof(Virtualize<TItem>.SpacerElement), "tr");
        builder.AddComponentParameter(109, nameof(Virtualize<TItem>.ChildContent), rowTemplate);
        builder.CloseComponent();

        // With no matching rows, one placeholder cell spans all visible columns.
        if (rows.Count == 0)
        {
            builder.OpenElement(118, "tr");
            builder.OpenElement(119, "td");
            builder.AddAttribute(120, "colspan", cols.Count);
            builder.AddAttribute(121, "class", "calsalor-empty");
            builder.AddMarkupContent(122, "—");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement(); // tbody
        builder.CloseElement(); // table
        builder.CloseElement(); // scroll

        // ── Alt bilgi: görünen / toplam kayıt ──
        builder.OpenElement(124, "div");
        builder.AddAttribute(125, "class", "calsalor-grid-foot calsalor-muted calsalor-small");
        builder.AddAttribute(126, "style", "padding:.4rem .1rem");
        // View is evaluated again here, so the footer shows the filtered count against the
        // unfiltered Items count, for example 12 / 40.
        builder.AddContent(127, View.Count);
        builder.AddContent(128, " / ");
        builder.AddContent(129, Items.Count);
        builder.AddContent(130, " ");
        builder.AddContent(131, L_Records);
        builder.CloseElement();

        builder.CloseElement(); // calsalor-grid
    }

    protected override void OnParametersSet()
    {
        // Applied the first time Columns is non-empty; later changes to DefaultHidden are ignored.
        if (!_defaultsApplied && Columns.Count > 0)
        {
            _defaultsApplied = true;
            foreach (var c in Columns.Where(c => c.DefaultHidden)) _hidden.Add(c.ResolvedKey);
        }

        // Set-filtre sütunları mevcut veriyle hizalanır (yeni veri → otomatik hepsi).
        foreach (var c in Columns.Where(c => c.Filter == CalsalorColFilterKind.Set))
            _sets.Sync(c.ResolvedKey!, CalsalorGridEngine.DistinctSetValues(Items, c.FilterValueOf), c.DefaultUncheckedValues);
    }

    /// <summary>
    /// Engine column specs for data columns, rebuilt on each access; View uses it for both Filter
    /// and Sort.
    /// </summary>
    private List<CalsalorGridEngine.ColumnSpec<TItem>> Specs =>
        DataCols.Select(c => new CalsalorGridEngine.ColumnSpec<TItem>(c.ResolvedKey, c.RawValue, c.Type, c.Aggregate, c.Title)).ToList();

    /// <summary>Filtre+arama+sıralama sonucu — virtualize bu listeyi penceresel render eder.</summary>
    private List<TItem> View
    {
        get
        {
            // One engine set definition per Set-filter column, pairing its key with the value
            // extractor used for matching.
            var setDefs = Columns.Where(c => c.Filter == CalsalorColFilterKind.Set)
                .Select(c => new CalsalorGridEngine.SetColumn<TItem>(c.ResolvedKey!, c.FilterValueOf)).ToList();
            // Without Set columns the engine receives null instead of a selection snapshot.
            var sets = setDefs.Count == 0 ? null : _sets.Snapshot();
            // Global search text for a row is the Text of every data column joined with spaces, so
            // search can match across columns.
            var blob = (TItem r) => string.Join(" ", DataCols.Select(c => c.Text(r)));
            var result = CalsalorGridEngine.Filter(Items, Specs, _colFilters, _search, blob, setDefs, sets, null, null);
            // Sorting runs only when at least one sort key exists; otherwise rows keep the order
            // returned by Filter.
            if (_sorts.Count > 0) result = CalsalorGridEngine.Sort(result, Specs, _sorts);
            return result;
        }
    }

    /// <summary>Hücre metni — Format (tr-TR) uygulanınca onu izler; değilse Text çağrılır.</summary>
    private string CellText(TItem row, CalsalorColumn<TItem> col)
    {
        // Formatting applies only when both Value and Format are set: DateTime and DateOnly values
        // use tr-TR, and numbers are formatted only for Number columns whose value ToDecimal
        // converts. Any other case falls back to Text; for example, Format N2 on 1234.5 yields
        // 1.234,50.
        if (col.Value is not null && col.Format is not null)
        {
            var v = col.Value(row);
            if (v is DateTime dt) return dt.ToString(col.Format, Tr);
            if (v is DateOnly d0) return d0.ToString(col.Format, Tr);
            if (col.Type == GridColType.Number && CalsalorGridEngine.ToDecimal(v) is { } d) return d.ToString(col.Format, Tr);
        }
        return col.Text(row);
    }

    private RenderFragment SortIndicator(string key) => builder =>
    {
        // The indicator is an up arrow for ascending or a down arrow for descending, plus the
        // priority number when more than one sort is active. For example, the second of three keys
        // sorted descending shows the down arrow followed by 2.
        var idx = _sorts.FindIndex(s => s.key == key);
        if (idx >= 0)
        {
            builder.AddMarkupContent(0, "<span class=\"calsalor-sort-ind\">" + (_sorts[idx].desc ? "▼" : "▲") + (_sorts.Count > 1 ? (idx + 1).ToString() : "") + "</span>");
        }
    };

    /// <summary>Popup hizalaması: kolon sol yarıdaysa sola hizalı (taşma yok).</summary>
    private bool PopAlignLeft(string key)
    {
        // Integer division: with 5 visible columns, 5/2 is 2, so indices 0 and 1 align left and
        // index 2 does not. A key that is not visible gives false.
        var i = VisibleCols.FindIndex(c => c.ResolvedKey == key);
        return i >= 0 && i < VisibleCols.Count / 2;
    }

    // ── Olay işleyiciler ──
    private void OnSearch(ChangeEventArgs e) => _search = e.Value?.ToString() ?? "";

    private void OnColFilter(string key, ChangeEventArgs e)
    {
        // Whitespace-only input counts as empty and removes the filter for that column.
        var v = (e.Value?.ToString() ?? "").Trim();
        if (v.Length == 0) _colFilters.Remove(key);
        else _colFilters[key] = v;
    }

    private void ToggleCol(string key)
    {
        // Remove returns false when the key is absent, so a single call either shows or hides the
        // column.
        if (!_hidden.Remove(key)) _hidden.Add(key);
    }

    /// <summary>
    /// A plain click replaces all sorts with this key and cycles ascending to descending to
    /// ascending. A Shift click flips an existing key in place, keeping its priority, or appends it
    /// as ascending at the lowest priority.
    /// </summary>
    private void OnSort(string key, bool shift)
    {
        var idx = _sorts.FindIndex(s => s.key == key);
        if (!shift)
        {
            // Descending is chosen only when the key is already sorted ascending; a new key or a
            // descending key becomes ascending.
            var next = idx >= 0 && !_sorts[idx].desc;
            _sorts.Clear();
            _sorts.Add((key, next));
        }
        else if (idx >= 0)
        {
            _sorts[idx] = (key, !_sorts[idx].desc);
        }
        else
        {
            _sorts.Add((key, false));
        }
    }

    // Popup tek-açık: tıkla aç/kapat; açılırken kolon menüsü kapanır.
    private void ToggleSetOpen(string key)
    {
        // Clicking the button of the popup that is already open closes it; clicking another column
        // moves the popup there.
        var acik = _openSet == key ? null : key;
        _colMenu = false;
        _openSet = acik;
    }

    private void KolonMenuAcKapa()
    {
        // Opening or closing the column menu always closes any open set popup.
        var acik = !_colMenu;
        _openSet = null;
        _colMenu = acik;
    }

    private void ToggleSetValue(string key, string v) => _sets.Toggle(key, v);

    private void ToggleSetAll(string key)
    {
        // First throws if no column has this key, so the key must come from a rendered column.
        var col = Columns.First(c => c.ResolvedKey == key);
        // Passes the current distinct values so the engine can select or clear all of them at
        // once.
        _sets.ToggleAll(key, CalsalorGridEngine.DistinctSetValues(Items, col.FilterValueOf));
    }

    // Dışarı tıklayınca JS çağırır — popup’lar kapanır.
    [JSInvokable]
    public void ClosePopups()
    {
        // Returns early when nothing is open, to avoid a needless re-render. StateHasChanged is
        // needed because this call comes from JS rather than from a Blazor event.
        if (!_colMenu && _openSet is null) return;
        _colMenu = false;
        _openSet = null;
        StateHasChanged();
    }

    // Eski ad (JS uyumu için).
    [JSInvokable]
    public void CloseFilterPopups() => ClosePopups();

    /// <summary>
    /// Runs after every render, not only the first, so the enable call sees the current table after
    /// each change.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Tablo JS tarafında her render’da etkinleştirilir.
        try { await JS.InvokeVoidAsync("calsalorGrid.enable", _tableRef, GridKey); }
        catch { /* istemci henüz hazır değil */ }

        // Dış tıklama dinleyicisi yalnızca bir popup açıkken kurulu kalır.
        var acik = _colMenu || _openSet is not null;
        // JS is called only when the open state differs from the listener state.
        if (acik != _menuDinleniyor)
        {
            try
            {
                if (acik)
                {
                    // The same reference is reused for later openings, so JS always calls back
                    // into this instance.
                    _selfRef ??= DotNetObjectReference.Create(this);
                    await JS.InvokeVoidAsync("calsalorGrid.popDismiss", _tableRef, _selfRef);
                }
                else
                    await JS.InvokeVoidAsync("calsalorGrid.popDismissCleanup", _tableRef);
                // The flag is updated only after the JS call succeeds, so a failed install or
                // cleanup is retried on the next render.
                _menuDinleniyor = acik;
            }
            catch { /* istemci geçici yokken atla */ }
        }
    }

    /// <summary>
    /// Removes the listener without awaiting it, since Dispose is synchronous; the catch covers
    /// only exceptions thrown synchronously by the call.
    /// </summary>
    public void Dispose()
    {
        if (_menuDinleniyor)
        {
            _menuDinleniyor = false;
            try { _ = JS.InvokeVoidAsync("calsalorGrid.popDismissCleanup", _tableRef); } catch { /* devre dışı */ }
        }
        // Disposing the reference means JS can no longer call ClosePopups on this instance.
        _selfRef?.Dispose();
    }
}
