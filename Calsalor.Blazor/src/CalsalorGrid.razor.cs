/*
 * Keeps the raw rows in Items and a set of view state: sorts, text, set and date filters, groups,
 * hidden columns, column order and collapsed paths. Every change to that state goes through
 * Rebuild. Rebuild filters Items, sorts with group keys ahead of user sorts, computes grand totals
 * and builds the visual rows that VisualRow renders. OnParametersSet merges new columns into the
 * order, applies DefaultState and the automatic sort once each, applies default groups and syncs
 * set selections before rebuilding. After rendering, JS interop wires up the table, applies the
 * default saved view on the first render, restores the remembered sort once and keeps the popup
 * and date-input listeners in step. Views are captured by DurumYakalaAsync and restored by
 * DurumKur. When OnServerSearch is set, the search box drives a debounced server query instead of
 * local filtering.
 */
using System.Globalization;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Calsalor.Blazor;

/// <summary>
/// Yerel filtre/sıralama/gruplama motoru sunan veri tablosu bileşeni.
///
/// <para><b>Çalışma mimarisi:</b> ham veri bileşene tek seferlik verilir
/// (<see cref="Items"/>), filtre/sıralama/gruplama yerel olarak
/// gerçekleşir — OnServerSearch verilmedikçe her tıklamada ağa dokunulmaz.</para>
/// </summary>
public partial class CalsalorGrid<TItem> : ComponentBase, IDisposable
{
    /// <summary>
    /// Rebuild re-reads this list on every call, SyncSetFilters takes distinct set values from it,
    /// and IsFiltered compares the filtered count against its count.
    /// </summary>
    [Parameter][EditorRequired] public IReadOnlyList<TItem> Items { get; set; } = Array.Empty<TItem>();
    /// <summary>
    /// Each column's ResolvedKey is the identity used by every state dictionary and list below;
    /// ActionOnly columns are left out of data columns, sorting, set and date filters, and export.
    /// </summary>
    [Parameter][EditorRequired] public List<CalsalorColumn<TItem>> Columns { get; set; } = new();
    [Parameter] public EventCallback<TItem> OnRowClick { get; set; }
    /// <summary>
    /// Drives both the selected-row CSS class and the selected index that ScrollToSelectedAsync
    /// scrolls to; null means no row counts as selected.
    /// </summary>
    [Parameter] public Func<TItem, bool> IsSelected { get; set; }
    /// <summary>
    /// The browser context menu is suppressed only when this callback has a delegate.
    /// </summary>
    [Parameter] public EventCallback<(MouseEventArgs e, TItem row)> OnRowContextMenu { get; set; }
    [Parameter] public Func<TItem, string> RowClass { get; set; }
    [Parameter] public string EmptyText { get; set; }
    [Parameter] public string SearchPlaceholder { get; set; }
    /* ------ Veritabanı taraflı sunucu araması
       OnServerSearch verildiğinde arama kutusu satırları DEĞİL, sunucuya
       giden sorguyu besler. ServerSearchDelayMs/ServerSearchMinLength istemci
       tarafı girdi disiplini içindir. */
    [Parameter] public Func<string, CancellationToken, Task> OnServerSearch { get; set; }
    /// <summary>
    /// OnSearchChanged clamps negative values to zero before waiting.
    /// </summary>
    [Parameter] public int ServerSearchDelayMs { get; set; } = CalsalorGridArama.VarsayilanBeklemeMs;
    [Parameter] public int ServerSearchMinLength { get; set; } = CalsalorGridArama.VarsayilanEnAzKarakter;
    /// <summary>
    /// Used as the JS storage key, the export file name and the fallback screen code; the value
    /// "grid" turns off sort persistence in SiralamaSaklanir.
    /// </summary>
    [Parameter] public string GridKey { get; set; } = "grid";
    [Parameter] public string Title2 { get; set; } = "Liste";
    [Parameter] public bool RememberSort { get; set; } = true;
    /// <summary>
    /// Applied only while no sort exists and tree mode is off, so a restored or remembered sort
    /// always wins.
    /// </summary>
    [Parameter] public bool AutoDefaultSort { get; set; } = true;
    /* --- Başlangıç durumu parametreleri:
       - InitialSearch: arama kutusunun başlangıç değeri.
       - DefaultGroup: gruplama kolonlarının virgülle ayrık anahtarları.
       - DefaultState: ilk açılışta uygulanan tam grid durumu (arama, sıralama,
         filtreler, gruplar, gizli/sıralı kolonlar). */
    [Parameter] public string InitialSearch { get; set; }
    /// <summary>
    /// Split on commas with entries trimmed and empty ones dropped; keys that match no data column
    /// are ignored, and each accepted key is also hidden as a column.
    /// </summary>
    [Parameter] public string DefaultGroup { get; set; }
    /// <summary>
    /// Applied once, on the first parameter set that has columns; DurumKur(null) also falls back to
    /// it, so a reset returns to this state rather than to bare column defaults.
    /// </summary>
    [Parameter] public CalsalorGridDurum DefaultState { get; set; }

    /* ------ Tüketici katkı yüzeyi ------ */
    [Parameter] public bool EnableGrouping { get; set; }
    /// <summary>
    /// Tree mode turns off header sorting, automatic and remembered sort, and restoring groups from
    /// a state; the tree layout itself also needs both TreeKeyOf and TreeParentOf, otherwise
    /// Rebuild falls through to grouping or a flat list.
    /// </summary>
    [Parameter] public bool EnableTree { get; set; }
    [Parameter] public Func<TItem, string> TreeKeyOf { get; set; }
    [Parameter] public Func<string, string> TreeParentOf { get; set; }
    [Parameter] public Func<string, string> TreeLabelOf { get; set; }
    [Parameter] public bool EnableExport { get; set; }
    [Parameter] public bool? EnablePrint { get; set; }
    [Parameter] public RenderFragment ToolbarExtra { get; set; }
    /// <summary>
    /// true iken kök kap kalan dikey alanı boydan boya kaplar. Varsayılan false.
    /// </summary>
    [Parameter] public bool Fill { get; set; }
    /// <summary>
    /// Bileşenin gösterdiği metinler; `null` değilse DI'daki varsayılan kaynağın
    /// yerine geçer. Tek tek `L_*` parametreleri bunun üstüne biner.
    /// </summary>
    [Parameter]
    public CalsalorGridEtiketleri Etiketler { get; set; }

    /// <summary>
    /// Resolved on demand for the label source and the view store; neither service has to be
    /// registered.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; }

    /// <summary>
    /// Caches the DI label lookup so the service is queried at most once per component instance.
    /// </summary>
    CalsalorGridEtiketleri _diEtiket;

    /// <summary>Etiket kaynağı: <see cref="Etiketler"/>, yoksa DI'daki
    /// ICalsalorGridEtiketKaynagi, o da yoksa varsayılan etiketler; `L_*`
    /// parametreleri tek tek üstüne biner.</summary>
    private CalsalorGridEtiketleri EtiketleriCoz()
    {
        // The ??= runs the lookup only on the first call, while a later change to Etiketler still
        // takes effect because the base is picked again on every call.
        _diEtiket ??= Services.GetService<ICalsalorGridEtiketKaynagi>()?.Getir()
            ?? CalsalorGridEtiketleri.Varsayilan;
        var temel = Etiketler ?? _diEtiket;
        // The with expression leaves the base object unchanged and replaces a label only when the
        // matching L_* parameter is non-null; for example, setting only L_Print changes Yazdir and
        // keeps every other text from the base.
        return temel with
        {
            Grupla = L_Group ?? temel.Grupla,
            Kolonlar = L_Columns ?? temel.Kolonlar,
            Gruplama = L_Grouping ?? temel.Gruplama,
            GruplamaIpucu = L_GroupHint ?? temel.GruplamaIpucu,
            GrupCipBaslik = L_GroupChipTitle ?? temel.GrupCipBaslik,
            Genislet = L_ExpandAll ?? temel.Genislet,
            Daralt = L_CollapseAll ?? temel.Daralt,
            ExcelDuz = L_ExcelFlat ?? temel.ExcelDuz,
            ExcelGrup = L_ExcelGrouped ?? temel.ExcelGrup,
            Yazdir = L_Print ?? temel.Yazdir,
            Kayit = L_Records ?? temel.Kayit,
            Filtre = L_Filter ?? temel.Filtre,
            GenelToplam = L_GrandTotal ?? temel.GenelToplam,
            Tumu = L_All ?? temel.Tumu,
            Bos = L_Empty ?? temel.Bos,
            SetFiltre = L_SetFilter ?? temel.SetFiltre,
            TarihBas = L_DateFrom ?? temel.TarihBas,
            TarihBit = L_DateTo ?? temel.TarihBit,
            TarihFiltre = L_DateFilter ?? temel.TarihFiltre,
            TarihTemizle = L_DateClear ?? temel.TarihTemizle
        };
    }

    /// <summary>
    /// Each L_* override is applied by EtiketleriCoz on every parameter set; null keeps the text
    /// from the base labels.
    /// </summary>
    [Parameter] public string L_Group { get; set; }
    [Parameter] public string L_Columns { get; set; }
    [Parameter] public string L_Grouping { get; set; }
    [Parameter] public string L_GroupHint { get; set; }
    [Parameter] public string L_GroupChipTitle { get; set; }
    [Parameter] public string L_ExpandAll { get; set; }
    [Parameter] public string L_CollapseAll{ get; set; }
    [Parameter] public string L_ExcelFlat{ get; set; }
    [Parameter] public string L_ExcelGrouped { get; set; }
    [Parameter] public string L_Print { get; set; }
    [Parameter] public string L_Records { get; set; }
    [Parameter] public string L_Filter { get; set; }
    [Parameter] public string L_GrandTotal { get; set; }
    [Parameter] public string L_All { get; set; }
    [Parameter] public string L_Empty { get; set; }
    [Parameter] public string L_SetFilter { get; set; }
    [Parameter] public string L_DateFrom { get; set; }
    [Parameter] public string L_DateTo { get; set; }
    [Parameter] public string L_DateFilter { get; set; }
    [Parameter] public string L_DateClear { get; set; }

    /* ------ Hızlı tarih aralığı ------ */
    [Parameter] public CalsalorAralik? HızlıTarihAraligi { get; set; }
    /// <summary>
    /// The quick range is only active when both the value and this callback are supplied;
    /// HızlıTarihAraligiEtkin checks both.
    /// </summary>
    [Parameter] public EventCallback<CalsalorAralik> HızlıTarihAraligiChanged { get; set; }
    [Parameter] public string HızlıTarihAraligiKolonu { get; set; }
    [Parameter] public string HızlıTarihAraligiStorageKey { get; set; }
    [Parameter] public CalsalorAralikEtiketleri HızlıTarihAraligiEtiketleriParam { get; set; }
    [Parameter] public bool HızlıTarihAraligiDisabled { get; set; }

    private CalsalorAralikEtiketleri HızlıTarihAraligiEtiketleri
        => HızlıTarihAraligiEtiketleriParam ?? CalsalorAralikEtiketleri.Varsayilan;

    /// <summary>
    /// Returns true for exactly one column: the configured column, or else the first date-filter
    /// column, compared without case; with no column configured and date columns "Tarih" and
    /// "Vade", only "Tarih" matches.
    /// </summary>
    private bool HızlıTarihAraligiEtkin(string key)
    {
        if (!HızlıTarihAraligi.HasValue || !HızlıTarihAraligiChanged.HasDelegate) { return false; }
        var kolon = string.IsNullOrWhiteSpace(HızlıTarihAraligiKolonu)
            ? DateFilterCols.FirstOrDefault()?.ResolvedKey
            : HızlıTarihAraligiKolonu;
        return string.Equals(key, kolon, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads Value directly, so it may only be used while HızlıTarihAraligi has a value, which
    /// HızlıTarihAraligiEtkin ensures.
    /// </summary>
    private string HızlıTarihAraligiEtiketi => HızlıTarihAraligiEtiketleri.Etiket(HızlıTarihAraligi.Value);

    private Task HızlıTarihAraligiDegistiAsync(CalsalorAralik aralik) => HızlıTarihAraligiChanged.InvokeAsync(aralik);

    /// <summary>
    /// Culture for formatted numbers, dates and aggregates, so under a format such as N2 a value of
    /// 1234.5 shows as 1.234,50.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Replaced on each OnParametersSet with the resolved labels.
    /// </summary>
    private CalsalorGridEtiketleri _e = CalsalorGridEtiketleri.Varsayilan;
    private string _search = "";
    /// <summary>
    /// Ordered by priority: the first entry is the primary sort; the indicator shows the position
    /// only when more than one sort is active.
    /// </summary>
    private readonly List<(string Key, bool Desc)> _sorts = new();
    /// <summary>
    /// Holds trimmed non-empty text per column; OnColFilter removes the key when the text is
    /// emptied, so presence means an active filter.
    /// </summary>
    private readonly Dictionary<string, string> _colFilters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Checked values per set column; keys ignore case, while the values themselves compare
    /// ordinally.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _setFilters = new(StringComparer.OrdinalIgnoreCase);
    /* Tarih aralığı filtresinin canlı durumu. */
    private readonly Dictionary<string, (DateOnly? Bas, DateOnly? Bit)> _dateFilters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Marks set columns whose selection was seeded from a non-empty distinct list; until then each
    /// sync reseeds from scratch.
    /// </summary>
    private readonly HashSet<string> _setInit = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Distinct values from the previous sync, used to tell which values are new on the next sync.
    /// </summary>
    private readonly Dictionary<string, List<string>> _setDistinct = new(StringComparer.OrdinalIgnoreCase);
    /* Kayıtlı durumdan gelen set filtresi hariç değerleri. */
    private readonly Dictionary<string, HashSet<string>> _setHaricOverride = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ordered group keys; each grouped column is normally also in _hidden so it does not show
    /// twice.
    /// </summary>
    private readonly List<string> _groups = new();
    private readonly HashSet<string> _hidden = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths of collapsed groups, used by rendering, by the formatted export and passed to the
    /// engine.
    /// </summary>
    private readonly HashSet<string> _collapsed = new();          // kapalı grup yolları
    /// <summary>
    /// Key order for VisibleCols; keys that match no column are dropped when VisibleCols is
    /// computed.
    /// </summary>
    private readonly List<string> _colOrder = new();              // kullanıcı kolon sırası
    /// <summary>
    /// Group paths per level from the last Rebuild, used by CollapseLevel and ExpandLevel.
    /// </summary>
    private Dictionary<int, List<string>> _pathsByLevel = new();

    /* Açık grup çipi menüsünün sırası (-1: kapalı). */
    private int _pillMenu = -1;
    /* Bu oturumda görülmüş kolon anahtarları. */
    private readonly HashSet<string> _gorulenKolonlar = new(StringComparer.OrdinalIgnoreCase);

    private string _setOpen;
    private string _dateOpen;
    /// <summary>
    /// Created lazily and shared by the popup-dismiss listener and the date inputs; disposed in
    /// Dispose.
    /// </summary>
    private DotNetObjectReference<CalsalorGrid<TItem>> _selfRef;
    private bool _grpOpen;
    private bool _colOpen;
    private bool _xlsOpen;
    private string _dragColKey;
    private string _dragGroupKey;
    private bool _defaultGroupApplied;
    private bool _defaultStateApplied;
    /// <summary>
    /// Last query handed to OnServerSearch; an identical query is not sent twice.
    /// </summary>
    private string _serverQuery;
    /// <summary>
    /// Replaced on each server search; the previous source is cancelled first so only the latest
    /// keystroke's query proceeds.
    /// </summary>
    private CancellationTokenSource _searchCts;
    private Dictionary<string, decimal> _grandTotal;
    private ElementReference _tableRef;
    private ElementReference _searchRef;
    private bool _menuDinleniyor;

    /// <summary>
    /// Filtered and sorted raw rows before grouping; export and the public accessors read it.
    /// </summary>
    private List<TItem> _filtered = new();
    private List<CalsalorGridEngine.GridVisual<TItem>> _visuals = new();
    /// <summary>
    /// Position of the selected row within _visuals, or -1 when none is selected.
    /// </summary>
    private int _selectedIndex = -1;
    /// <summary>
    /// One handle per date column and side (from or to), created when the markup binds it.
    /// </summary>
    private readonly Dictionary<(string key, bool isFrom), DateInputHandle> _dateInputs = new();
    /// <summary>
    /// Row height handed to JS together with the row index when scrolling.
    /// </summary>
    public const float SatirPx = 34;

    /// <summary>
    /// Makes the automatic scroll to the selected row happen once, on the first render that has
    /// rows.
    /// </summary>
    private bool _selectedScrolled;

    private bool _otoSiralamaUygulandi;
    private bool _sonSiralamaOkundu;

    private string _sonBaslangic;

    /* --- Kolon yardımcıları --- */

    private bool IsRowSelected(TItem row) => IsSelected != null && row != null && IsSelected(row);

    private IEnumerable<CalsalorColumn<TItem>> DataCols => Columns.Where(c => !c.ActionOnly);

    /// <summary>
    /// Computed again on each access; VisualRow reads it several times per row.
    /// </summary>
    private List<CalsalorColumn<TItem>> VisibleCols => _colOrder
        .Select(k => Columns.FirstOrDefault(c => c.ResolvedKey == k))
        .Where(c => c != null && !_hidden.Contains(c.ResolvedKey))
        .ToList();

    private List<CalsalorGridEngine.ColumnSpec<TItem>> Specs() => DataCols
        .Select(c => new CalsalorGridEngine.ColumnSpec<TItem>(c.ResolvedKey, c.RawValue, c.Type, c.Aggregate, c.Title))
        .ToList();

    /// <summary>
    /// True when the column sits in the left half of the visible columns; with 5 visible columns
    /// Count / 2 is 2, so only indexes 0 and 1 align left, and an unknown key returns false.
    /// </summary>
    private bool PopAlignLeft(string key)
    {
        var cols = VisibleCols;
        var idx = cols.FindIndex(c => c.ResolvedKey == key);
        return idx >= 0 && idx < cols.Count / 2;
    }

    /// <summary>
    /// Falls back to the key itself when no column matches or the title is null.
    /// </summary>
    private string Title(string key) => Columns.FirstOrDefault(c => c.ResolvedKey == key)?.Title ?? key;

    private static string NumCls(CalsalorColumn<TItem> c) => c.Type == GridColType.Number ? "calsalor-text-end" : "";

    /// <summary>
    /// Left padding in rem grows by 1.9 per level: level 0 gives 0.5 and level 2 gives 4.3.
    /// </summary>
    private static double Indent(int level) => 0.5 + level * 1.9;

    /// <summary>
    /// Returns -1 when no visible column aggregates; the header and footer renderers handle that
    /// case separately.
    /// </summary>
    private int FirstAggIndex() => VisibleCols.FindIndex(c => c.Aggregate != GridAggregate.None);

    /// <summary>
    /// Format is applied only when both Value and Format are set and the raw value is a convertible
    /// number, a DateTime or a DateOnly; every other case, including a failed number conversion,
    /// falls back to the column's Text.
    /// </summary>
    private string CellText(TItem row, CalsalorColumn<TItem> col)
    {
        if (col.Value != null && col.Format != null)
        {
            var raw = col.Value(row);
            if (col.Type == GridColType.Number)
            {
                var d = CalsalorGridEngine.ToDecimal(raw);
                if (d.HasValue) { return d.Value.ToString(col.Format, Tr); }
            }
            else if (raw is DateTime dt)
            {
                return dt.ToString(col.Format, Tr);
            }
            else if (raw is DateOnly dOnly)
            {
                return dOnly.ToString(col.Format, Tr);
            }
        }
        return col.Text(row);
    }

    /// <summary>
    /// Count aggregates always use N0; other aggregates use the column format or N2, so a sum of
    /// 1500 without a format shows as 1.500,00, and a missing aggregate gives an empty cell.
    /// </summary>
    private static string AggText(CalsalorColumn<TItem> col, IReadOnlyDictionary<string, decimal> agg)
    {
        if (col.Aggregate == GridAggregate.None || agg == null || !agg.TryGetValue(col.ResolvedKey, out var val))
        {
            return "";
        }
        var fmt = col.Aggregate == GridAggregate.Count ? "N0" : col.Format ?? "N2";
        return val.ToString(fmt, Tr);
    }

    /// <summary>
    /// Renders ▲ for ascending and ▼ for descending, with the priority number only when several
    /// sorts exist; the second of three sorts, descending, shows ▼2.
    /// </summary>
    private RenderFragment SortIndicator(string key) => builder =>
    {
        var idx = _sorts.FindIndex(s => s.Key == key);
        if (idx >= 0)
        {
            builder.AddMarkupContent(0, "<span class=\"calsalor-sort-ind\">"
                + (_sorts[idx].Desc ? "▼" : "▲")
                + (_sorts.Count > 1 ? (idx + 1).ToString() : "")
                + "</span>");
        }
    };

    /* --- Yaşam döngüsü --- */

    protected override void OnParametersSet()
    {
        // Labels are resolved first because later steps, such as error messages, read _e.
        _e = EtiketleriCoz();
        // When Baslangic yields text it replaces the search; in server mode the matching query is
        // stored as _serverQuery so the same text does not trigger a duplicate server call later.
        var baslangic = CalsalorGridArama.Baslangic(InitialSearch, ref _sonBaslangic);
        if (baslangic != null)
        {
            _search = baslangic;
            if (OnServerSearch != null)
            {
                _serverQuery = CalsalorGridArama.Sorgu(baslangic, ServerSearchMinLength);
            }
        }

        // The first pass seeds the order from Columns; later passes append only newly appearing
        // keys at the end, so a user's reordering survives parameter updates.
        if (_colOrder.Count == 0) { _colOrder.AddRange(Columns.Select(c => c.ResolvedKey)); }
        foreach (var c in Columns)
        {
            if (!_colOrder.Contains(c.ResolvedKey)) { _colOrder.Add(c.ResolvedKey); }
        }
        CalsalorGridKolonGorunurluk.YeniKolonlariGizle(
            Columns.Select(c => (c.ResolvedKey, c.DefaultHidden)), _gorulenKolonlar, _hidden);

        // An explicit SablonDeposu parameter takes precedence over the registered service.
        _depo = SablonDeposu ?? Services.GetService<ICalsalorGridSablonDeposu>();

        // Needs columns because DurumKur builds the column order from them; the flag keeps later
        // parameter sets from wiping user changes.
        if (!_defaultStateApplied && DefaultState != null && Columns.Count > 0)
        {
            _defaultStateApplied = true;
            DurumKur(null);
        }
        if (!_otoSiralamaUygulandi && Columns.Count > 0)
        {
            _otoSiralamaUygulandi = true;
            // Runs after the default state, so a state that brings its own sorts blocks the
            // automatic choice.
            OtoSiralamaUygula();
        }
        // Groups and set selections are settled before Rebuild so the first build already reflects
        // them.
        VarsayilanGrupUygula();
        SyncSetFilters();
        Rebuild();
    }

    /// <summary>
    /// Exceptions from FocusAsync are swallowed, for example when the input is not rendered.
    /// </summary>
    public async Task FocusSearchAsync()
    {
        try
        {
            await _searchRef.FocusAsync();
        }
        catch { }
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        try
        {
            // Called after every render with the table element and grid key; failures are ignored.
            await JS.InvokeVoidAsync("calsalorGrid.enable", _tableRef, GridKey);
        }
        catch { }

        // Saved views are loaded only on the first render; a default view applied here replaces
        // DefaultState.
        if (first && _depo != null) { await AcilisGorunumuAsync(); }
        // Runs after the view is applied, so a remembered sort replaces the view's sort; the
        // method itself proceeds only once.
        await SonSiralamaYukleAsync();

        // Waits for a render that has visual rows, so data that arrives late is still scrolled to
        // once.
        if (!_selectedScrolled && _visuals.Count > 0)
        {
            _selectedScrolled = true;
            await ScrollToSelectedAsync();
        }

        await MenuDinleyiciEsitleAsync();

        // Only the open date popup's inputs are attached, and each input only once until
        // DetachDate clears its flag; the current range side is passed as yyyy-MM-dd text, or null
        // when unset.
        var openKey = _dateOpen;
        if (openKey == null) { return; }
        _selfRef ??= DotNetObjectReference.Create(this);
        foreach (var isFrom in new[] { true, false })
        {
            if (!_dateInputs.TryGetValue((openKey, isFrom), out var h) || h.Attached) { continue; }
            var aralik = DateRangeOf(openKey);
            var deger = (isFrom ? aralik.Bas : aralik.Bit)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            try
            {
                await JS.InvokeVoidAsync("calsalorDate.attach", h.Element, _selfRef, openKey, isFrom, deger);
                h.Attached = true;
            }
            catch { }
        }
    }

    /// <summary>
    /// Calls JS only when the open-menu state differs from the listener state, and updates the flag
    /// only after a successful call, so a failed call is tried again after the next render.
    /// </summary>
    private async Task MenuDinleyiciEsitleAsync()
    {
        var acik = HerhangiMenuAcik;
        if (acik == _menuDinleniyor) { return; }
        try
        {
            if (acik)
            {
                _selfRef ??= DotNetObjectReference.Create(this);
                await JS.InvokeVoidAsync("calsalorGrid.popDismiss", _tableRef, _selfRef);
            }
            else
            {
                await JS.InvokeVoidAsync("calsalorGrid.popDismissCleanup", _tableRef);
            }
            _menuDinleniyor = acik;
        }
        catch { }
    }

    /// <summary>
    /// Dispose is synchronous, so the JS cleanup calls are started without awaiting; the pending
    /// server search is cancelled before its token source is disposed.
    /// </summary>
    public void Dispose()
    {
        if (_menuDinleniyor)
        {
            _menuDinleniyor = false;
            try
            {
                _ = JS.InvokeVoidAsync("calsalorGrid.popDismissCleanup", _tableRef);
            }
            catch { }
        }
        foreach (var h in _dateInputs.Values)
        {
            if (h.Attached)
            {
                try
                {
                    _ = JS.InvokeVoidAsync("calsalorDate.detach", h.Element);
                }
                catch { }
            }
        }
        _dateInputs.Clear();
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _selfRef?.Dispose();
    }

    /* --- Otomatik / hatırlanan sıralama --- */

    private void OtoSiralamaUygula()
    {
        // Candidates are the visible data columns in display order, with columns missing from the
        // visible list sorted last and then filtered out; Sec picks at most one sort to add.
        if (!AutoDefaultSort || EnableTree || _sorts.Count > 0) { return; }
        var gorunur = _colOrder.Where(k => !_hidden.Contains(k)).ToList();
        var secim = CalsalorGridOtomatikSiralama.Sec(DataCols
            .OrderBy(c =>
            {
                var i = gorunur.IndexOf(c.ResolvedKey);
                return i < 0 ? int.MaxValue : i;
            })
            .Where(c => gorunur.Contains(c.ResolvedKey))
            .Select(c => (c.ResolvedKey, c.Title, c.Type))
            .ToList());
        if (secim.HasValue) { _sorts.Add(secim.Value); }
    }

    /// <summary>
    /// Persistence needs RememberSort, no tree mode and a GridKey other than the default "grid".
    /// </summary>
    private bool SiralamaSaklanir => RememberSort && !EnableTree && GridKey != "grid";

    private async Task SiralamaSaklaAsync(bool sil = false)
    {
        if (!SiralamaSaklanir) { return; }
        try
        {
            // Passing sil = true sends null, which the reset path uses for the stored sort.
            await JS.InvokeVoidAsync("calsalorGrid.sortSave", GridKey, sil ? null : CalsalorGridOtomatikSiralama.Yaz(_sorts));
        }
        catch { }
    }

    private async Task SonSiralamaYukleAsync()
    {
        // The flag is set before the JS call, so a failed load is not tried again.
        if (_sonSiralamaOkundu || Columns.Count == 0) { return; }
        _sonSiralamaOkundu = true;
        if (!SiralamaSaklanir) { return; }

        string json;
        try
        {
            json = await JS.InvokeAsync<string>("calsalorGrid.sortLoad", GridKey);
        }
        catch
        {
            return;
        }

        // Saved entries whose key no longer matches a data column are dropped; if none remain the
        // current sort is kept and no rebuild happens.
        var kayitli = CalsalorGridOtomatikSiralama.Oku(json)
            .Where(s => DataCols.Any(c => c.ResolvedKey == s.Item1 && !c.ActionOnly))
            .ToList();
        if (kayitli.Count == 0) { return; }
        _sorts.Clear();
        _sorts.AddRange(kayitli);
        Rebuild();
        StateHasChanged();
    }

    private void VarsayilanGrupUygula()
    {
        // Runs once and only when grouping is enabled and no groups exist yet; DurumKur resets the
        // flag to run it again after a reset.
        if (!EnableGrouping || _defaultGroupApplied || _groups.Count > 0 || string.IsNullOrEmpty(DefaultGroup)) { return; }
        // A value of " Bolge, ,Sube" yields the keys Bolge and Sube after trimming and dropping
        // the empty entry.
        foreach (var gk in DefaultGroup.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (DataCols.Any(c => c.ResolvedKey == gk) && !_groups.Contains(gk))
            {
                _groups.Add(gk);
                _hidden.Add(gk);
            }
        }
        _defaultGroupApplied = true;
    }

    /* --- Set ve tarih filtreleri --- */

    private IEnumerable<CalsalorColumn<TItem>> SetCols => DataCols.Where(c => c.Filter == CalsalorColFilterKind.Set);

    private List<CalsalorGridEngine.SetColumn<TItem>> SetSpecs() => SetCols
        .Select(c => new CalsalorGridEngine.SetColumn<TItem>(c.ResolvedKey, c.FilterValueOf))
        .ToList();

    private IEnumerable<CalsalorColumn<TItem>> DateFilterCols => DataCols.Where(c => c.Filter == CalsalorColFilterKind.Date);

    private List<CalsalorGridEngine.DateColumn<TItem>> DateSpecs() => DateFilterCols
        .Select(c => new CalsalorGridEngine.DateColumn<TItem>(c.ResolvedKey, c.RawValue))
        .ToList();

    private (DateOnly? Bas, DateOnly? Bit) DateRangeOf(string key)
        => _dateFilters.TryGetValue(key, out var r) ? r : (null, null);

    private static string DisplayOrEmpty(DateOnly? d)
        => d.HasValue ? d.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// Creates the handle lazily so the markup can bind its element reference; the same handle is
    /// reused on later renders.
    /// </summary>
    private DateInputHandle DateInputRef(string key, bool isFrom)
    {
        if (!_dateInputs.TryGetValue((key, isFrom), out var h))
        {
            h = _dateInputs[(key, isFrom)] = new DateInputHandle();
        }
        return h;
    }

    /// <summary>
    /// Called from JS; empty or unparsable text clears that side of the range, and when both sides
    /// end up null the key is removed so the dictionary holds only active ranges.
    /// </summary>
    [JSInvokable]
    public Task OnDatePicked(string key, bool isFrom, string iso)
    {
        DateOnly? secilen = !string.IsNullOrWhiteSpace(iso)
            && DateOnly.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? t
            : null;
        var eski = DateRangeOf(key);
        var yeni = isFrom ? (secilen, eski.Bit) : (eski.Bas, secilen);
        if (yeni.Item1 == null && yeni.Item2 == null) { _dateFilters.Remove(key); }
        else { _dateFilters[key] = yeni; }
        Rebuild();
        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The new value is computed before TumMenuleriKapat, which clears _dateOpen; this lets a
    /// second click close the popup and a click on another column switch to it.
    /// </summary>
    private void ToggleDateOpen(string key)
    {
        var yeni = _dateOpen == key ? null : key;
        TumMenuleriKapat();
        _dateOpen = yeni;
    }

    /// <summary>
    /// Resets Attached so the inputs are attached again the next time the popup opens.
    /// </summary>
    private void DetachDate(string key)
    {
        foreach (var isFrom in new[] { true, false })
        {
            if (_dateInputs.TryGetValue((key, isFrom), out var h) && h.Attached)
            {
                try
                {
                    _ = JS.InvokeVoidAsync("calsalorDate.detach", h.Element);
                }
                catch { }
                h.Attached = false;
            }
        }
    }

    private void ClearDate(string key)
    {
        _dateFilters.Remove(key);
        DetachDate(key);
        Rebuild();
    }

    /* --- Menüler --- */

    [JSInvokable]
    public void ClosePopups()
    {
        if (!HerhangiMenuAcik) { return; }
        TumMenuleriKapat();
        StateHasChanged();
    }

    [JSInvokable]
    public void CloseFilterPopups() => ClosePopups();

    /// <summary>
    /// Drives whether the outside-click listener is registered; the view menu flag is part of it.
    /// </summary>
    internal bool HerhangiMenuAcik =>
        _gorOpen || _grpOpen || _colOpen || _xlsOpen || _pillMenu >= 0 || _setOpen != null || _dateOpen != null;

    /// <summary>
    /// Closes every popup and menu; an open date popup is detached from JS as well as cleared.
    /// </summary>
    private void TumMenuleriKapat()
    {
        _gorOpen = _grpOpen = _colOpen = _xlsOpen = false;
        _pillMenu = -1;
        _setOpen = null;
        if (_dateOpen != null) { DetachDate(_dateOpen); _dateOpen = null; }
    }

    /// <summary>
    /// The ref parameter lets one helper toggle any menu flag; the new value is taken before
    /// closing all, since closing sets the field to false.
    /// </summary>
    private void MenuAcKapa(ref bool alan)
    {
        var yeni = !alan;
        TumMenuleriKapat();
        alan = yeni;
    }

    private void PillMenuAcKapa(int idx)
    {
        var yeni = _pillMenu == idx ? -1 : idx;
        TumMenuleriKapat();
        _pillMenu = yeni;
    }

    /// <summary>
    /// Unknown keys get a fresh empty set that is not stored, so callers must not add to it.
    /// </summary>
    private HashSet<string> SelectedSet(string key)
        => _setFilters.TryGetValue(key, out var s) ? s : new HashSet<string>(StringComparer.Ordinal);

    private List<string> DistinctSetOf(string key)
        => _setDistinct.TryGetValue(key, out var l) ? l : new List<string>();

    /// <summary>
    /// First sync with distinct [A, B, C] and excluded {B} selects {A, C} and marks the column
    /// seeded; if D appears later it is auto-selected unless excluded, while values the user
    /// unchecked stay unchecked. With no distinct values the column stays unseeded so seeding
    /// repeats once data arrives.
    /// </summary>
    private void SyncSetFilters()
    {
        foreach (var col in SetCols)
        {
            var key = col.ResolvedKey;
            var distinct = CalsalorGridEngine.DistinctSetValues<TItem>(Items, col.FilterValueOf);
            var onceki = _setDistinct.TryGetValue(key, out var eski) ? eski : new List<string>();
            _setDistinct[key] = distinct;

            // Excluded values from a restored state take precedence over the column's default
            // unchecked values.
            var haric = _setHaricOverride.TryGetValue(key, out var ov)
                ? ov
                : col.DefaultUncheckedValues == null
                    ? new HashSet<string>(StringComparer.Ordinal)
                    : new HashSet<string>(col.DefaultUncheckedValues, StringComparer.Ordinal);

            if (!_setInit.Contains(key))
            {
                _setFilters[key] = new HashSet<string>(distinct.Where(v => !haric.Contains(v)), StringComparer.Ordinal);
                if (distinct.Count > 0) { _setInit.Add(key); }
            }
            else
            {
                if (!_setFilters.TryGetValue(key, out var secili))
                {
                    secili = _setFilters[key] = new HashSet<string>(StringComparer.Ordinal);
                }
                var eskiKume = new HashSet<string>(onceki, StringComparer.Ordinal);
                foreach (var v in distinct)
                {
                    if (!eskiKume.Contains(v) && !haric.Contains(v)) { secili.Add(v); }
                }
            }
        }
    }

    private void ToggleSetOpen(string key)
    {
        var yeni = _setOpen == key ? null : key;
        TumMenuleriKapat();
        _setOpen = yeni;
    }

    /// <summary>
    /// HashSet.Add returns false for a value already present, which turns the call into a toggle.
    /// </summary>
    private void ToggleSetValue(string key, string value)
    {
        if (!_setFilters.TryGetValue(key, out var secili))
        {
            secili = _setFilters[key] = new HashSet<string>(StringComparer.Ordinal);
        }
        if (!secili.Add(value)) { secili.Remove(value); }
        Rebuild();
    }

    /// <summary>
    /// When the selected count equals the distinct count, everything is unchecked; otherwise every
    /// distinct value is checked.
    /// </summary>
    private void ToggleSetAll(string key)
    {
        var tum = DistinctSetOf(key);
        if (!_setFilters.TryGetValue(key, out var secili))
        {
            secili = _setFilters[key] = new HashSet<string>(StringComparer.Ordinal);
        }
        if (secili.Count == tum.Count)
        {
            secili.Clear();
        }
        else
        {
            secili.Clear();
            foreach (var v in tum) { secili.Add(v); }
        }
        Rebuild();
    }

    #region Görünüm

    [Parameter] public ICalsalorGridSablonDeposu SablonDeposu { get; set; }
    [Parameter] public string EkranKodu { get; set; }
    [CascadingParameter] public CalsalorConfirm Onay { get; set; }

    /// <summary>
    /// The store is keyed by EkranKodu when given, otherwise by GridKey.
    /// </summary>
    private string Ekran => !string.IsNullOrWhiteSpace(EkranKodu) ? EkranKodu : GridKey;

    private ICalsalorGridSablonDeposu _depo;
    private CalsalorGridSablon _aktif;
    private IReadOnlyList<CalsalorGridSablon> _sablonlar = Array.Empty<CalsalorGridSablon>();
    private bool _gorOpen;
    private string _yeniAd;                 /* Farklı kaydet alanı            */
    private long? _adlandirId;              /* yeniden adlandırılan görünüm   */
    private string _adlandirAd = "";
    private long? _silBekleyen;             /* silme onayı bekleyen görünüm   */
    private string _gorHata;

    /// <summary>
    /// A failed load empties the list and shows the generic error; the active view is found again
    /// by Id and becomes null if it no longer exists.
    /// </summary>
    private async Task SablonlariYukleAsync()
    {
        if (_depo == null) { return; }
        try
        {
            _sablonlar = await _depo.ListeleAsync(Ekran);
        }
        catch
        {
            _sablonlar = Array.Empty<CalsalorGridSablon>();
            _gorHata = _e.GorunumHata;
        }

        /* Yeniden yüklemede aktif görünüm listeden yeniden bulunur. */
        if (_aktif != null)
            _aktif = _sablonlar.FirstOrDefault(s => s.Id == _aktif.Id);
    }

    /// <summary>Açılış: varsayılan görünüm varsa uygulanır.</summary>
    private async Task AcilisGorunumuAsync()
    {
        // Applies the first view flagged Varsayilan; StateHasChanged is needed because this runs
        // after rendering.
        await SablonlariYukleAsync();
        var v = _sablonlar.FirstOrDefault(s => s.Varsayilan);
        if (v != null) { await UygulaAsync(v); }

        StateHasChanged();
    }

    /// <summary>
    /// Each toggle resets the inline edit, rename, delete and error state; the list is reloaded
    /// only when the menu opens.
    /// </summary>
    private async Task GorunumAcKapa()
    {
        MenuAcKapa(ref _gorOpen);
        _yeniAd = null;
        _adlandirId = null;
        _silBekleyen = null;
        _gorHata = null;
        if (_gorOpen)
        {
            await SablonlariYukleAsync();
        }
    }

    /* --- Yakala / uygula --- */

    /// <summary>Bileşenin güncel durumunu görünüm kaydına yazılacak biçimde yakalar.</summary>
    private async Task<CalsalorGridDurum> DurumYakalaAsync()
    {
        // Widths come from JS; if the call fails the state is saved with an empty width map.
        var gen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            gen = new Dictionary<string, string>(
                await JS.InvokeAsync<Dictionary<string, string>>("calsalorGrid.widths", _tableRef),
                StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
        }

        return new CalsalorGridDurum
        {
            /* Sunucu modunda arama kaydedilmez. */
            Arama = OnServerSearch == null ? _search : "",
            Siralama = _sorts
                .Select(s => new CalsalorGridSiralama(s.Key, s.Desc))
                .ToList(),
            KolonFiltre = new Dictionary<string, string>(_colFilters, StringComparer.OrdinalIgnoreCase),
            SetHaric = SetCols
                .Select(c => c.ResolvedKey)
                .Where(_setFilters.ContainsKey)
                .ToDictionary(
                    k => k,
                    k => DistinctSetOf(k).Where(v => !SelectedSet(k).Contains(v)).ToList(),
                    StringComparer.OrdinalIgnoreCase),
            TarihFiltre = _dateFilters.ToDictionary(
                x => x.Key,
                x => new CalsalorGridTarihFiltre(x.Value.Bas, x.Value.Bit),
                StringComparer.OrdinalIgnoreCase),
            Gruplar = _groups.ToList(),
            Gizli = _hidden.ToList(),
            KolonSirasi = _colOrder.ToList(),
            Genislik = gen
        };
    }

    /// <summary>Durumu kurar ve kolon genişliklerini uygular.</summary>
    private async Task DurumUygulaAsync(CalsalorGridDurum d)
    {
        DurumKur(d);
        var yeni = d ?? DefaultState;
        var genislik = d?.Genislik;
        if (genislik == null)
        {
            genislik = yeni?.Genislik != null && yeni.Genislik.Count > 0
                ? yeni.Genislik
                : Columns.Where(c => c.Width != null)
                    .ToDictionary(c => c.ResolvedKey, c => c.Width!);
        }

        try
        {
            await JS.InvokeVoidAsync("calsalorGrid.applyWidths", _tableRef, GridKey, genislik!);
        }
        catch
        {
        }
    }

    /// <summary>Verilen durumu (null ise DefaultState'i, o da yoksa kolon
    /// varsayılanlarını) bileşene kurar.</summary>
    private void DurumKur(CalsalorGridDurum d)
    {
        var kolon = Columns.Select(c => c.ResolvedKey).ToList();

        _setHaricOverride.Clear();
        _setInit.Clear();
        _setFilters.Clear();
        _collapsed.Clear();
        _setOpen = null;
        if (_dateOpen != null) { DetachDate(_dateOpen); _dateOpen = null; }
        _colFilters.Clear();
        _dateFilters.Clear();
        _sorts.Clear();
        _groups.Clear();
        _hidden.Clear();
        _colOrder.Clear();
        // True only when a caller passed a state; false when falling back to DefaultState or to
        // column defaults.
        bool defaultStateVerildi = d != null;
        d ??= DefaultState;

        if (d == null)
        {
            // In server mode the typed text is kept, since it belongs to the server query.
            if (OnServerSearch == null) { _search = ""; }
            _colOrder.AddRange(kolon);
            foreach (var c in Columns) { if (c.DefaultHidden) { _hidden.Add(c.ResolvedKey); } }
            _defaultGroupApplied = false;
            VarsayilanGrupUygula();
        }
        else
        {
            // Yerlestir receives the state and the current columns with their default visibility;
            // its returned state, column order and extra hidden keys are what the steps below use.
            var (durum, kolonSirasi, gorulmemisGizli) = CalsalorGridDurumJson.Yerlestir(d,
                Columns.Select(c => (c.ResolvedKey, c.DefaultHidden)).ToList());
            d = durum;
            if (OnServerSearch == null) { _search = d.Arama; }
            // Sorts on keys that are no longer data columns are dropped.
            _sorts.AddRange(d.Siralama.Where(s => DataCols.Any(c => c.ResolvedKey == s.Kolon))
                                      .Select(s => (s.Kolon, s.Azalan)));
            foreach (var (k, v) in d.KolonFiltre)
            {
                if (!string.IsNullOrEmpty(v)) { _colFilters[k] = v; }
            }
            foreach (var (k, f) in d.TarihFiltre)
            {
                if (f.Bas == null && f.Bit == null) { continue; }
                _dateFilters[k] = (f.Bas, f.Bit);
            }

            foreach (var (k, v) in d.SetHaric)
            {
                _setHaricOverride[k] = new HashSet<string>(v, StringComparer.Ordinal);
            }

            // Stored groups are restored only when grouping is enabled and tree mode is off.
            if (EnableGrouping && !EnableTree) { _groups.AddRange(d.Gruplar); }
            _hidden.UnionWith(gorulmemisGizli);
            // For the DefaultState fallback the grouped columns are also hidden; an explicit state
            // does not add them here.
            if (!defaultStateVerildi) { _hidden.UnionWith(_groups); }

            _colOrder.AddRange(kolonSirasi);
            // For an explicit state this makes VarsayilanGrupUygula a no-op; for the DefaultState
            // fallback DefaultGroup still applies if the state brought no groups.
            _defaultGroupApplied = defaultStateVerildi;
            VarsayilanGrupUygula();
        }

        // The automatic sort is added only if the restored state left no usable sort.
        OtoSiralamaUygula();
        SyncSetFilters();

        Rebuild();
    }

    /// <summary>
    /// When the stored JSON cannot be read, DurumUygulaAsync(null) resets the grid to defaults, no
    /// view stays active, the error is shown and the menu stays as it was.
    /// </summary>
    private async Task UygulaAsync(CalsalorGridSablon s)
    {
        var d = CalsalorGridDurumJson.Oku(s.DurumJson);
        await DurumUygulaAsync(d);

        _aktif = d == null ? null : s;
        _gorHata = d == null ? _e.GorunumHata : null;
        _gorOpen = d == null && _gorOpen;
        // A successfully applied view also becomes the remembered sort.
        if (d != null)
            await SiralamaSaklaAsync();
    }

    /// <summary>
    /// Returns to DefaultState or column defaults and deletes the remembered sort.
    /// </summary>
    private async Task SifirlaAsync()
    {
        await DurumUygulaAsync(null);
        await SiralamaSaklaAsync(sil: true);
        _aktif = null;
        _gorOpen = false;
    }

    /* --- CRUD --- */

    /// <summary>Aktif görünümü güncel durumla üzerine kaydeder.</summary>
    private async Task KaydetAsync()
    {
        // Overwrites the active view, keeping its name and default flag.
        if (_depo == null || _aktif == null) { return; }
        await DepoIslemAsync(async () =>
        {
            var json = CalsalorGridDurumJson.Yaz(await DurumYakalaAsync());
            _aktif = await _depo.KaydetAsync(Ekran, _aktif.Ad, json, _aktif.Varsayilan);
            _gorOpen = false;
        });
    }

    /// <summary>Güncel durumu yeni adla ayrı bir görünüm olarak kaydeder.</summary>
    private async Task FarkliKaydetAsync()
    {
        var ad = CalsalorGridSablonAdi.Dogrula(_yeniAd);
        if (_depo == null || ad == null) { return; }
        // Names are compared without case against the loaded list; the new view is never created
        // as default.
        if (_sablonlar.Any(s => string.Equals(s.Ad, ad, StringComparison.OrdinalIgnoreCase)))
        {
            _gorHata = _e.GorunumAdCakisma;
            return;
        }
        await DepoIslemAsync(async () =>
        {
            var json = CalsalorGridDurumJson.Yaz(await DurumYakalaAsync());
            _aktif = await _depo.KaydetAsync(Ekran, ad, json, false);
            _yeniAd = null;
            _gorOpen = false;
        });
    }

    private async Task FarkliKaydetTus(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") { await FarkliKaydetAsync(); }
        else if (e.Key == "Escape") { _yeniAd = null; }
    }

    private async Task AdlandirAsync(CalsalorGridSablon s)
    {
        var ad = CalsalorGridSablonAdi.Dogrula(_adlandirAd);
        if (_depo == null || ad == null) { return; }
        // A name conflict is caught inside the operation, so its message survives DepoIslemAsync
        // and the rename box stays open.
        await DepoIslemAsync(async () =>
        {
            try
            {
                await _depo.YenidenAdlandirAsync(Ekran, s.Id, ad);
            }
            catch (CalsalorGridSablonAdCakismasi)
            {
                _gorHata = _e.GorunumAdCakisma;
                return;
            }
            _adlandirId = null;
        });
    }

    private async Task AdlandirTus(KeyboardEventArgs e, CalsalorGridSablon s)
    {
        if (e.Key == "Enter") { await AdlandirAsync(s); }
        else if (e.Key == "Escape") { _adlandirId = null; }
    }

    private Task VarsayilanAsync(CalsalorGridSablon s)
    {
        // Passing null when the view is already the default clears the default, so the button
        // toggles.
        return _depo == null
            ? Task.CompletedTask
            : DepoIslemAsync(() =>
                _depo.VarsayilanYapAsync(Ekran, s.Varsayilan ? null : s.Id));
    }

    private async Task SilAsync(CalsalorGridSablon s)
    {
        // Without a cascading confirm dialog the deletion is marked as pending for an inline
        // confirmation instead.
        if (Onay == null)
        {
            _silBekleyen = s.Id;
            _adlandirId = null;
            return;
        }
        _gorOpen = false;
        if (await Onay.AskAsync(string.Format(_e.GorunumSilOnay, s.Ad), null, _e.GorunumSil, null, true))
        {
            await SilOnaylandiAsync(s);
        }
    }

    /// <summary>Onaylanmış silme: görünümü siler, aktifse aktif görünümü bırakır.</summary>
    private Task SilOnaylandiAsync(CalsalorGridSablon s) =>
        _depo == null
            ? Task.CompletedTask
            : DepoIslemAsync(async () =>
            {
                await _depo.SilAsync(Ekran, s.Id);
                _silBekleyen = null;
                if (_aktif?.Id == s.Id)
                {
                    _aktif = null;
                }
            });

    /// <summary>Depo işlemini çalıştırır, hatayı gösterir ve listeyi yeniler.</summary>
    private async Task DepoIslemAsync(Func<Task> islem)
    {
        // Clears the error first; any exception becomes the generic error, and the list is
        // reloaded even after a failure.
        _gorHata = null;
        try
        {
            await islem();
        }
        catch
        {
            _gorHata = _e.GorunumHata;
        }
        await SablonlariYukleAsync();
    }

    #endregion

    /* --- Arama & kol filtresi (field contains) --- */

    private async Task OnSearchChanged(ChangeEventArgs e)
    {
        // In local mode the grid rebuilds at once; in server mode the text waits for the debounce
        // below.
        _search = e.Value?.ToString() ?? "";
        if (OnServerSearch == null)
        {
            Rebuild();
            return;
        }

        /* Sunucu araması debounce'lu: yeni tuş önceki bekleyen sorguyu iptal eder. */
        _searchCts?.Cancel();
        // With a delay of 300 ms and keystrokes at 0 and 100 ms, the first wait is cancelled and
        // one query runs at about 400 ms.
        var cts = _searchCts = new CancellationTokenSource();
        try
        {
            await Task.Delay(Math.Max(0, ServerSearchDelayMs), cts.Token);
        }
        catch (TaskCanceledException)
        {
            return;
        }
        // The same token reaches OnServerSearch, so a later keystroke can also cancel a server
        // call that is already in flight.
        await SunucuAramaUygulaAsync(cts.Token);
    }

    private async Task OnSearchKey(KeyboardEventArgs e)
    {
        if (OnServerSearch == null) { return; }
        // Enter skips the debounce and cancels any pending delayed search; Escape clears only when
        // there is text or an active query.
        if (e.Key == "Enter")
        {
            _searchCts?.Cancel();
            var cts = _searchCts = new CancellationTokenSource();
            await SunucuAramaUygulaAsync(cts.Token);
        }
        else if (e.Key == "Escape")
        {
            if (_serverQuery != null || _search.Length > 0) { await SunucuAramaTemizleAsync(); }
        }
    }

    /// <summary>Sorgu bir öncekiyle aynı değilse sunucu aramasını çalıştırır.</summary>
    private async Task SunucuAramaUygulaAsync(CancellationToken ct)
    {
        // _serverQuery is updated before the call, so a query whose call is cancelled still counts
        // as sent for the duplicate check.
        var q = CalsalorGridArama.Sorgu(_search, ServerSearchMinLength);
        if (q == _serverQuery || OnServerSearch == null) { return; }
        _serverQuery = q;
        try
        {
            await OnServerSearch(q, ct);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task SunucuAramaTemizleAsync()
    {
        _searchCts?.Cancel();
        _search = "";
        // Uses no token so that the clearing query is not cancelled by the debounce machinery.
        await SunucuAramaUygulaAsync(CancellationToken.None);
    }

    private void OnColFilter(string key, ChangeEventArgs e)
    {
        // Whitespace-only input removes the filter instead of storing an empty one.
        var v = (e.Value?.ToString() ?? "").Trim();
        if (v.Length == 0) { _colFilters.Remove(key); }
        else { _colFilters[key] = v; }
        Rebuild();
    }

    /* --- Başlık tıklama: sırala / çok kolon --- */

    private void OnHeaderClick(CalsalorColumn<TItem> col, MouseEventArgs e)
    {
        // Shift removes this column's sort, Ctrl or Meta toggles its direction or appends it
        // ascending, and a plain click replaces all sorts with this column alone.
        if (col.ActionOnly || EnableTree) { return; }

        var key = col.ResolvedKey;
        var existing = _sorts.FindIndex(s => s.Key == key);
        if (e.ShiftKey)
        {
            _sorts.RemoveAll(s => s.Key == key);
        }
        else if (e.CtrlKey || e.MetaKey)
        {
            if (existing >= 0) { _sorts[existing] = (key, !_sorts[existing].Desc); }
            else { _sorts.Add((key, false)); }
        }
        else
        {
            // A plain click turns an ascending sort descending and otherwise starts ascending,
            // even when the column was a secondary sort.
            var wasDesc = existing >= 0 && !_sorts[existing].Desc;
            _sorts.Clear();
            _sorts.Add((key, wasDesc));
        }
        Rebuild();
        // Persistence is started without awaiting so the click returns immediately.
        _ = SiralamaSaklaAsync();
    }

    /* --- Kolon yönetimi --- */

    private void ToggleColumn(string key)
    {
        if (!_hidden.Add(key)) { _hidden.Remove(key); }
        Rebuild();
    }

    private void MoveColumn(string target)
    {
        // Dragging onto itself or with nothing dragged just ends the drag.
        if (_dragColKey == null || _dragColKey == target) { _dragColKey = null; return; }
        _colOrder.Remove(_dragColKey);
        var idx = _colOrder.IndexOf(target);
        // With [A, B, C, D], dragging D onto B removes D and inserts it at B's index, giving [A,
        // D, B, C]; a missing target puts it last, and no Rebuild is needed because only
        // VisibleCols depends on the order.
        _colOrder.Insert(idx < 0 ? _colOrder.Count : idx, _dragColKey);
        _dragColKey = null;
    }

    /* --- Gruplama yönetimi --- */

    private void AddGroup(string key)
    {
        // Hides the column even if it was already grouped, and closes the group menu.
        if (!_groups.Contains(key)) { _groups.Add(key); }
        _hidden.Add(key);
        _grpOpen = false;
        Rebuild();
    }

    private void RemoveGroup(string key)
    {
        _groups.Remove(key);
        // Un-hides the column even if it was hidden before it was grouped.
        _hidden.Remove(key);
        Rebuild();
    }

    private void DropOnGroupbar()
    {
        // An existing group dropped on the bar moves to the last position; a dragged column
        // becomes a new group.
        if (_dragGroupKey != null)
        {
            var k = _dragGroupKey; _dragGroupKey = null;
            _groups.Remove(k); _groups.Add(k);
            Rebuild();
        }
        else if (_dragColKey != null)
        {
            var k = _dragColKey; _dragColKey = null;
            AddGroup(k);
        }
    }

    private void MoveGroup(string target)
    {
        if (_dragGroupKey != null)
        {
            var k = _dragGroupKey; _dragGroupKey = null;
            if (k != target)
            {
                _groups.Remove(k);
                var idx = _groups.IndexOf(target);
                // With groups [A, B, C], dropping C onto A removes C and inserts it at A's index,
                // giving [C, A, B]; a target that is not a group puts it last.
                _groups.Insert(idx < 0 ? _groups.Count : idx, k);
                Rebuild();
            }
        }
        else if (_dragColKey != null)
        {
            var k = _dragColKey; _dragColKey = null;
            // A column that is already a group is ignored here, so it is not added twice.
            if (!_groups.Contains(k))
            {
                var idx = _groups.IndexOf(target);
                _groups.Insert(idx < 0 ? _groups.Count : idx, k);
                _hidden.Add(k);
                Rebuild();
            }
        }
    }

    /* --- Gruplama (ağaç) --- */

    private void ToggleGroup(string path)
    {
        // HashSet.Add returns false for a path already collapsed, so the call toggles it.
        if (!_collapsed.Add(path)) { _collapsed.Remove(path); }
        Rebuild();
    }

    private void CollapseLevel(int level)
    {
        // Uses the paths from the last Rebuild, so it covers only groups that exist under the
        // current filters.
        if (_pathsByLevel.TryGetValue(level, out var paths))
        {
            foreach (var p in paths) { _collapsed.Add(p); }
        }
        Rebuild();
    }

    private void ExpandLevel(int level)
    {
        if (_pathsByLevel.TryGetValue(level, out var paths))
        {
            foreach (var p in paths) { _collapsed.Remove(p); }
        }
        Rebuild();
    }

    /* --- Motor --- */

    private void Rebuild()
    {
        var specs = Specs();
        var setSpecs = SetSpecs();
        // Set and date selections are passed as null when there are no such columns, and date
        // ranges also when none are active.
        IReadOnlyDictionary<string, IReadOnlyCollection<string>> setSelected =
            setSpecs.Count == 0 ? null : _setFilters
                .ToDictionary(kv => kv.Key, kv => (IReadOnlyCollection<string>)kv.Value,
                              StringComparer.OrdinalIgnoreCase);
        var dateSpecs = DateSpecs();
        IReadOnlyDictionary<string, (DateOnly? Bas, DateOnly? Bit)> dateSelected =
            dateSpecs.Count == 0 || _dateFilters.Count == 0 ? null : _dateFilters
                .ToDictionary(kv => kv.Key, kv => (kv.Value.Bas, kv.Value.Bit),
                              StringComparer.OrdinalIgnoreCase);
        /* Sunucu modunda arama sunucuya aittir: yerel Items'da aranmaz. */
        _filtered = CalsalorGridEngine.Filter(Items, specs,
            _colFilters, OnServerSearch == null ? _search : "",
            row => string.Join(" ", DataCols.Select(c => c.Text(row))),
            setSpecs, setSelected, dateSpecs, dateSelected);

        if (!EnableTree)
        {
            // Groups sort ascending ahead of user sorts: groups [Bolge] and sorts [(Tutar, desc)]
            // give Bolge ascending, then Tutar descending. Tree mode keeps the filter order.
            var sortSpecs = _groups.Select(g => (g, false))
                .Concat(_sorts).ToList();
            if (sortSpecs.Count > 0)
            {
                _filtered = CalsalorGridEngine.Sort(_filtered, specs, sortSpecs);
            }
        }

        // The grand total covers every filtered row, whatever the collapse state.
        _grandTotal = CalsalorGridEngine.GrandTotal(_filtered, specs);

        if (EnableTree && TreeKeyOf != null && TreeParentOf != null)
        {
            var gr = CalsalorGridEngine.GroupTree(_filtered, TreeKeyOf, TreeParentOf, specs,
                TreeLabelOf, _collapsed, showTotals: true);
            _visuals = gr.Visuals;
            _pathsByLevel = gr.PathsByLevel;
        }
        else if (EnableGrouping && _groups.Count > 0)
        {
            var gr = CalsalorGridEngine.Group(_filtered, _groups, specs, _collapsed, showTotals: true);
            _visuals = gr.Visuals;
            _pathsByLevel = gr.PathsByLevel;
        }
        else
        {
            // Without tree or grouping, each filtered row becomes one plain visual at level 0.
            _visuals = _filtered.Select(r => new CalsalorGridEngine.GridVisual<TItem>(
                false, false, 0, "", 0, "", r, null)).ToList();
            _pathsByLevel = new Dictionary<int, List<string>>();
        }

        // Recomputed on each rebuild because the selected row can move or be filtered out.
        _selectedIndex = CalsalorGridEngine.SelectedIndex(_visuals, IsSelected);
    }

    /* --- Satır şablonu --- */

    private RenderFragment VisualRow(CalsalorGridEngine.GridVisual<TItem> v) => builder =>
    {
        if (v.Header)
        {
            var kapali = _collapsed.Contains(v.Path);
            var ilkAgg = FirstAggIndex();
            builder.OpenElement(0, "tr");
            builder.AddAttribute(1, "class", "calsalor-group-row");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleGroup(v.Path)));
            // A collapsed header shows its totals: with visible [Ad, Adet, Tutar] aggregating Adet
            // and Tutar, ilkAgg is 1, the label spans one cell and the two totals follow. If the
            // first visible column aggregates, the full-width label is used instead.
            if (kapali && ilkAgg > 0 && v.Agg != null)
            {
                builder.OpenElement(3, "td");
                builder.AddAttribute(4, "colspan", ilkAgg);
                builder.AddAttribute(5, "style", "padding-left:" + Indent(v.Level).ToString(CultureInfo.InvariantCulture) + "rem");
                builder.AddMarkupContent(6, "<span class=\"calsalor-group-toggle calsalor-group-toggle--closed\">▶</span> ");
                builder.OpenElement(7, "b");
                builder.AddContent(8, v.Label);
                builder.CloseElement();
                builder.AddContent(9, " ");
                builder.OpenElement(10, "span");
                builder.AddAttribute(11, "class", "calsalor-muted");
                builder.AddContent(12, "(");
                builder.AddContent(13, v.Count);
                builder.AddContent(14, ")");
                builder.CloseElement();
                builder.CloseElement();
                for (var i = ilkAgg; i < VisibleCols.Count; i++)
                {
                    var col = VisibleCols[i];
                    builder.OpenElement(15, "td");
                    builder.AddAttribute(16, "class", NumCls(col));
                    builder.AddAttribute(17, "style", "font-weight:600");
                    builder.AddContent(18, AggText(col, v.Agg));
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(19, "td");
                builder.AddAttribute(20, "colspan", VisibleCols.Count);
                builder.AddAttribute(21, "style", "padding-left:" + Indent(v.Level).ToString(CultureInfo.InvariantCulture) + "rem");
                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "calsalor-group-toggle " + (kapali ? "calsalor-group-toggle--closed" : "calsalor-group-toggle--open"));
                builder.AddContent(24, kapali ? "▶" : "▼");
                builder.CloseElement();
                builder.AddContent(25, " ");
                builder.OpenElement(26, "b");
                builder.AddContent(27, v.Label);
                builder.CloseElement();
                builder.AddContent(28, " ");
                builder.OpenElement(29, "span");
                builder.AddAttribute(30, "class", "calsalor-muted");
                builder.AddContent(31, "(");
                builder.AddContent(32, v.Count);
                builder.AddContent(33, ")");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            return;
        }

        if (v.Footer)
        {
            var ilkAgg = FirstAggIndex();
            // With no aggregating column the footer label spans every visible column and no total
            // cells follow.
            if (ilkAgg < 0) { ilkAgg = VisibleCols.Count; }
            builder.OpenElement(34, "tr");
            builder.AddAttribute(35, "class", "calsalor-group-footer");
            if (ilkAgg > 0)
            {
                builder.OpenElement(36, "td");
                builder.AddAttribute(37, "colspan", ilkAgg);
                // The footer label is indented 0.9 rem further than its header so the sum sits
                // under the group.
                builder.AddAttribute(38, "style", "padding-left:" + (Indent(v.Level) + 0.9).ToString(CultureInfo.InvariantCulture) + "rem");
                builder.AddMarkupContent(39, "<span class=\"calsalor-sum-sym\">Σ</span>");
                builder.AddContent(40, v.Label);
                builder.CloseElement();
            }
            for (var i = ilkAgg; i < VisibleCols.Count; i++)
            {
                var col = VisibleCols[i];
                builder.OpenElement(41, "td");
                builder.AddAttribute(42, "class", NumCls(col));
                builder.AddContent(43, AggText(col, v.Agg));
                builder.CloseElement();
            }
            builder.CloseElement();
            return;
        }

        builder.OpenElement(44, "tr");
        builder.AddAttribute(45, "class", "calsalor-data-row " + (IsRowSelected(v.Row) ? "calsalor-data-row--selected" : null) + " " + RowClass?.Invoke(v.Row));
        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRowClick.InvokeAsync(v.Row)));
        // Suppresses the browser menu only when a handler exists, so the native menu is otherwise
        // kept.
        builder.AddEventPreventDefaultAttribute(47, "oncontextmenu", OnRowContextMenu.HasDelegate);
        builder.AddAttribute(48, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => OnRowContextMenu.InvokeAsync((e, v.Row))));
        builder.AddAttribute(49, "style", OnRowClick.HasDelegate ? "cursor:pointer" : "");
        foreach (var col in VisibleCols)
        {
            builder.OpenElement(50, "td");
            builder.AddAttribute(51, "class", col.CssClass + " " + NumCls(col));
            // A column template takes precedence over formatted text.
            if (col.Template != null)
            {
                builder.AddContent(52, col.Template(v.Row));
            }
            else
            {
                builder.AddContent(53, CellText(v.Row, col));
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /* --- Programatik erişimi --- */

    /// <summary>Filtreden geçen ham satırlar (grup başlık/toplam satırları dahil DEĞİL).</summary>
    public IReadOnlyList<TItem> FilteredItems => _filtered;
    /// <summary>
    /// Returns a copy, unlike FilteredItems, whose list is replaced on each Rebuild.
    /// </summary>
    public List<TItem> GetFilteredRows() => _filtered.ToList();
    public int FilteredCount => _filtered.Count;
    /// <summary>
    /// Compares counts only, so it is true whenever any filter or search removed at least one row.
    /// </summary>
    public bool IsFiltered => _filtered.Count != Items.Count;

    /// <summary>Seçili satıra kaydırır.</summary>
    public async Task ScrollToSelectedAsync()
    {
        // Does nothing when no row is selected.
        if (_selectedIndex < 0) { return; }
        try
        {
            await JS.InvokeVoidAsync("calsalorGrid.scrollToRow", _tableRef, _selectedIndex, SatirPx);
        }
        catch { }
    }

    #region Export & yazdır

    private async Task ExportExcelFlat()
    {
        // Exports _filtered as displayed text, without group or total rows; grouped columns are
        // left out because they are hidden.
        _xlsOpen = false;
        var cols = VisibleCols.Where(c => !c.ActionOnly).ToList();
        var headers = cols.Select(c => c.Title).ToList();
        var rows = _filtered.Select(r => cols.Select(c => CellText(r, c)).ToArray()).ToList();
        var bytes = ExcelYazici.Yaz(Title2, headers, rows);
        await Download(GridKey + ".xlsx", bytes);
    }

    private async Task ExportExcelFormatted()
    {
        _xlsOpen = false;
        var cols = VisibleCols.Where(c => !c.ActionOnly).ToList();
        // Walks _visuals, keeping group headers, footers and the grand total; numeric columns are
        // exported as decimals from RawValue instead of formatted text.
        var headers = cols.Select(c => (c.Title, c.Type == GridColType.Number)).ToList();
        var book = new List<ExcelYazici.ExcelSatir>();

        foreach (var v in _visuals)
        {
            if (v.Header)
            {
                var collapsed = _collapsed.Contains(v.Path);
                // The first cell carries the label and count, indented three spaces per level, so
                // level 2 gets six spaces; header totals are filled only for collapsed groups.
                var head = new List<ExcelYazici.ExcelHucre> { new($"{new string(' ', v.Level * 3)}{v.Label} ({v.Count})", null) };
                for (var i = 1; i < cols.Count; i++)
                {
                    var c = cols[i];
                    head.Add(collapsed && c.Aggregate != GridAggregate.None
                        && v.Agg != null && v.Agg.TryGetValue(c.ResolvedKey, out var ah)
                        ? new ExcelYazici.ExcelHucre(null, ah)
                        : new ExcelYazici.ExcelHucre(null, null));
                }
                book.Add(new ExcelYazici.ExcelSatir(ExcelYazici.ExcelSatirTipi.GrupBaslik, v.Level, head));
            }
            else if (v.Footer)
            {
                var foot = new List<ExcelYazici.ExcelHucre> { new(new string(' ', v.Level * 3) + "Σ " + v.Label, null) };
                // Totals start at the second column because the first cell holds the label.
                for (var i = 1; i < cols.Count; i++)
                {
                    var c = cols[i];
                    foot.Add(c.Aggregate != GridAggregate.None
                        && v.Agg != null && v.Agg.TryGetValue(c.ResolvedKey, out var fh)
                        ? new ExcelYazici.ExcelHucre(null, fh)
                        : new ExcelYazici.ExcelHucre(null, null));
                }
                book.Add(new ExcelYazici.ExcelSatir(ExcelYazici.ExcelSatirTipi.GrupToplam, v.Level, foot));
            }
            else
            {
                var dataRow = cols.Select(c => c.Type == GridColType.Number
                    ? new ExcelYazici.ExcelHucre(null, CalsalorGridEngine.ToDecimal(c.RawValue(v.Row)))
                    : new ExcelYazici.ExcelHucre(CellText(v.Row, c), null)).ToList();
                book.Add(new ExcelYazici.ExcelSatir(ExcelYazici.ExcelSatirTipi.Veri, 0, dataRow));
            }
        }
        if (_grandTotal != null)
        {
            // The row count uses N0 in the current culture.
            var tot = new List<ExcelYazici.ExcelHucre> { new($"{_e.GenelToplam} ({_filtered.Count:N0})", null) };
            for (var i = 1; i < cols.Count; i++)
            {
                var c = cols[i];
                tot.Add(c.Aggregate != GridAggregate.None
                    && _grandTotal.TryGetValue(c.ResolvedKey, out var th)
                    ? new ExcelYazici.ExcelHucre(null, th)
                    : new ExcelYazici.ExcelHucre(null, null));
            }
            book.Add(new ExcelYazici.ExcelSatir(ExcelYazici.ExcelSatirTipi.GenelToplam, 0, tot));
        }

        var bytes = ExcelYazici.YazFormatli(Title2, headers, book);
        await Download(GridKey + "-formatli.xlsx", bytes);
    }

    private async Task Download(string name, byte[] bytes)
    {
        // The bytes are passed to JS as Base64 with the xlsx MIME type.
        var b64 = Convert.ToBase64String(bytes);
        await JS.InvokeVoidAsync("calsalorDownload", name,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", b64);
    }

    private async Task PrintPdf()
    {
        try
        {
            // If the grid's own print call fails, the plain browser print is tried, and that
            // failure is ignored too.
            await JS.InvokeVoidAsync("calsalorGrid.print", _tableRef);
        }
        catch
        {
            try { await JS.InvokeVoidAsync("window.print"); } catch { }
        }
    }

    #endregion

    [Inject] private IJSRuntime JS { get; set; }

    /// <summary>
    /// Pairs an input element with whether it is currently attached in JS, so attach and detach
    /// each happen once.
    /// </summary>
    private sealed class DateInputHandle
    {
        public ElementReference Element { get; set; }
        public bool Attached { get; set; }
    }
}
