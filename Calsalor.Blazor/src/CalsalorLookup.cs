/*
 * Renders a lookup field in one of two modes chosen by whether OnSearch is set: a combobox that
 * runs a delayed suggestion search as the user types and lists results in a listbox, or a
 * read-only box that opens the browse modal on click or key. Both modes share a modal holding a
 * CalsalorGrid, which is fed from Gorunen; OnParametersSet and GorunenYenile rebuild Gorunen from
 * Items or from the server-loaded _gozatListe. Every pick, from the suggestion list or from the
 * grid, goes through SecAsync. SecAsync caches the row in _secili so its text can still be found
 * when Items lacks it, then raises ValueChanged and Secildi. Server browse loads pages through
 * OnBrowse, uses a version counter to drop stale responses, and appends further pages on request;
 * Dispose releases both search runners.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Calsalor.Blazor;

/// <summary>
/// Büyük listelerde seçim: giriş kutusu, öneri listesi ve gözat paneli.
/// Value bir anahtardır (TKey). Satır Items'ta bulunur. Sunucu modunda
/// satır OnSearch/OnBrowse ile gelir.
/// </summary>
public class CalsalorLookup<TItem, TKey> : ComponentBase, IDisposable
{
    /// <summary>
    /// Captured from the browse grid when the modal body renders and null before that, so
    /// OnAfterRenderAsync returns early and GozatTusAsync falls back to Gorunen.
    /// </summary>
    private CalsalorGrid<TItem>? _grid;

    /// <summary>
    /// Passed to the grid as InitialSearch; null gives no start text, while "" is an explicit empty
    /// start. Kapat resets it.
    /// </summary>
    private string? _gozatBaslangic;
    /// <summary>
    /// One-shot request to focus the grid's search box; OnAfterRenderAsync clears it after acting,
    /// and it only fires while the modal is open.
    /// </summary>
    private bool _gozatOdakla;
    /// <summary>
    /// One-shot request to scroll the highlighted grid row into view, set by arrow-key navigation
    /// and cleared in OnAfterRenderAsync.
    /// </summary>
    private bool _gozatKaydir;
    /// <summary>
    /// Keyboard highlight in the browse grid, stored as a key rather than an index so it still
    /// points at the same row after the grid filters. While _gozatVurguVar is false, GozatSecili
    /// marks the Value row instead.
    /// </summary>
    private bool _gozatVurguVar;
    private TKey? _gozatVurgu;
    /// <summary>
    /// Drives the modal's Open parameter.
    /// </summary>
    private bool _acik;

    /// <summary>
    /// Toggled by the switch under the grid; Gorunen uses it to decide whether inactive rows are
    /// included.
    /// </summary>
    private bool _pasifleriGoster;
    /// <summary>
    /// Number of inactive rows in the current source list; the switch is only rendered when this is
    /// above zero.
    /// </summary>
    private int _pasifSayisi;
    /// <summary>
    /// Rows handed to the grid as Items, rebuilt whenever parameters, the switch or browse results
    /// change.
    /// </summary>
    private IReadOnlyList<TItem> Gorunen = [];

    /// <summary>
    /// While true, the listbox renders and OnParametersSet leaves _metin alone, so a parent
    /// re-render does not overwrite the typed text.
    /// </summary>
    private bool _oneriAcik;
    /// <summary>
    /// While true, the listbox shows only a spinner item in place of results.
    /// </summary>
    private bool _araniyor;
    /// <summary>
    /// Separate runners for suggestions and for browse searches; OneriKapat cancels only the
    /// suggestion runner.
    /// </summary>
    private readonly CalsalorAramaKosucusu<TItem> _oneriKosucu = new();
    private readonly CalsalorAramaKosucusu<TItem> _gozatKosucu = new();

    /// <summary>
    /// The last picked row is kept here and prepended to Kaynak, so SeciliMetin finds its text even
    /// when the row is not in Items (server mode). OnParametersSet drops it once Value no longer
    /// equals its key.
    /// </summary>
    private bool _seciliVar;
    private TItem? _secili;
    /// <summary>
    /// Text of the server-mode input. It is set on typing, on pick and on clear, and restored to
    /// SeciliMetin when the list closes without a pick.
    /// </summary>
    private string _metin = "";
    /// <summary>
    /// Index into _oneriler of the highlighted suggestion, -1 for none; it also forms the
    /// aria-activedescendant id.
    /// </summary>
    private int _vurgu = -1;
    private IReadOnlyList<TItem> _oneriler = [];

    /// <summary>
    /// Normalized query of the current browse search; DahaFazlaAsync reuses it so later pages match
    /// the first.
    /// </summary>
    private string? _gozatArama;
    /// <summary>
    /// Rows loaded so far in server mode; DahaFazlaAsync appends to it and its count is the next
    /// page offset.
    /// </summary>
    private IReadOnlyList<TItem> _gozatListe = [];
    /// <summary>
    /// Total reported by OnBrowse. It stays null on the OnSearch-only browse path, and the count
    /// label then shows the loaded count as the total.
    /// </summary>
    private int? _gozatToplam;
    private bool _dahaVar;
    /// <summary>
    /// Shown as the disabled state of the "more" button and checked by DahaFazlaAsync to refuse a
    /// second concurrent load.
    /// </summary>
    private bool _gozatYukleniyor;
    /// <summary>
    /// Incremented by each GozatAraAsync call; a response whose captured number no longer matches
    /// is discarded.
    /// </summary>
    private int _gozatSurum;

    /// <summary>Giriş kutusunun kimliği; öneri listesinin ve anahtarın kimliği de bundan türer.</summary>
    [Parameter] public string? Id { get; set; }

    /// <summary>Satır aktif mi; pasif satırlar "pasif" ekiyle gösterilir.</summary>
    [Parameter] public Func<TItem, bool>? IsActive { get; set; }

    /// <summary>Seçili anahtar.</summary>
    [Parameter] public TKey? Value { get; set; }
    /// <summary>
    /// Paired with Value for two-way binding; it receives KeyOf(row) on a pick and default on
    /// clear.
    /// </summary>
    [Parameter] public EventCallback<TKey?> ValueChanged { get; set; }

    /// <summary>Seçim ya da temizleme sonrası seçilen satır.</summary>
    [Parameter] public EventCallback<TItem?> Secildi { get; set; }

    /// <summary>
    /// Sunucu modu: öneri listesi yazdıkça bu sorgu ile gelir; eski sorgu
    /// iptal edilir.
    /// </summary>
    [Parameter] public Func<string, CancellationToken, Task<IReadOnlyList<TItem>>>? OnSearch { get; set; }

    /// <summary>
    /// Gözat için sayfalı arama.
    /// </summary>
    [Parameter] public Func<CalsalorLookupSorgu, CancellationToken, Task<CalsalorLookupSayfa<TItem>>>? OnBrowse { get; set; }

    /// <summary>Değer listede bulunmadığında gösterilen metin.</summary>
    [Parameter] public string? SelectedText { get; set; }

    [Parameter] public string? Title { get; set; }

    [Parameter] public string? Placeholder { get; set; }

    [Parameter] public bool Disabled { get; set; }

    [Parameter] public bool AllowClear { get; set; }

    /// <summary>Etiketler; verilmezse CalsalorLookupEtiketleri.Varsayilan kullanılır.</summary>
    [Parameter] public CalsalorLookupEtiketleri? Etiketler { get; set; }

    /// <summary>
    /// Unmatched attributes go to CalsalorLookupGorunum; the GirisNitelikleri result is spread on
    /// the input and the EkSinif result feeds the input's class.
    /// </summary>
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>Salt okunur alan.</summary>
    [Parameter] public bool Readonly { get; set; }

    /// <summary>aria-invalid.</summary>
    [Parameter] public bool Invalid { get; set; }

    /// <summary>Kompakt mod: küçük input/buton.</summary>
    [Parameter] public bool Compact { get; set; }

    /// <summary>Öneri listesi boşken satır yerine gösterilir.</summary>
    [Parameter] public RenderFragment? EmptyContent { get; set; }

    /// <summary>Öneri listesi boşken, EmptyContent verilmemişse gösterilen metin.</summary>
    [Parameter] public string? EmptyText { get; set; }

    /// <summary>Sunucu modunda gözat, kutuda yazılı metinle açılsın mı.</summary>
    [Parameter] public bool BrowseWithTypedText { get; set; }

    /// <summary>Öneri listesinin <c>ul</c> elemanına ek CSS sınıfı.</summary>
    [Parameter] public string? ListClass { get; set; }

    /// <summary>Öneri listesinin kimliği (<c>aria-controls</c> hedefi).</summary>
    public string? SuggestionListId => ListeId;

    /// <summary>
    /// Client-mode rows for the grid. In server mode the grid shows _gozatListe instead, but Kaynak
    /// still searches Items for the selected text.
    /// </summary>
    [Parameter] public IReadOnlyList<TItem> Items { get; set; } = [];

    [Parameter, EditorRequired] public List<CalsalorColumn<TItem>> Columns { get; set; } = [];

    /// <summary>Satırın anahtarı.</summary>
    [Parameter, EditorRequired] public Func<TItem, TKey> KeyOf { get; set; } = _ => default!;

    /// <summary>Satırın metni.</summary>
    [Parameter, EditorRequired] public Func<TItem, string> TextOf { get; set; } = _ => "";

    /// <summary>Yazıdan sonra öneri sorgusuna kadar bekleme (ms).</summary>
    [Parameter] public int SearchDelayMs { get; set; } = CalsalorLookupArama.VarsayilanBeklemeMs;

    /// <summary>Gözat sayfa boyu.</summary>
    [Parameter] public int PageSize { get; set; } = CalsalorLookupArama.VarsayilanSayfaBoyu;

    /// <summary>Gözat Grid'inin anahtarı.</summary>
    [Parameter] public string GridKey { get; set; } = "kayit";

    /// <summary>false ise düğmeler sekme sırasına girmez.</summary>
    [Parameter] public bool BrowseTabStop { get; set; } = true;

    private CalsalorLookupEtiketleri E => Etiketler ?? CalsalorLookupEtiketleri.Varsayilan;

    private IReadOnlyDictionary<string, object>? GirisNitelikleri => CalsalorLookupGorunum.GirisNitelikleri(AdditionalAttributes);

    private string? EkSinif => CalsalorLookupGorunum.EkSinif(AdditionalAttributes);

    /// <summary>
    /// A null value leaves tabindex off the buttons, because Blazor omits null-valued attributes;
    /// "-1" removes them from the tab order.
    /// </summary>
    private string? DugmeSekme => BrowseTabStop ? null : "-1";

    /// <summary>
    /// Server mode depends only on OnSearch; setting OnBrowse alone keeps the read-only client-mode
    /// input.
    /// </summary>
    private bool SunucuModu => OnSearch is not null;

    /// <summary>
    /// Only server mode gives the grid a server-search callback; client mode passes null.
    /// </summary>
    private Func<string, CancellationToken, Task>? GozatArama => SunucuModu ? GozatAraAsync : null;

    /// <summary>
    /// With Id null and GridKey "kayit" this yields "calsalor-lookup-kayit", so the list id is
    /// "calsalor-lookup-kayit-oneri". The input's own id attribute still uses Id as given, which
    /// may be null.
    /// </summary>
    private string AnahtarKimligi => Id ?? "calsalor-lookup-" + GridKey;

    private string ListeId => AnahtarKimligi + "-oneri";

    /// <summary>
    /// The cached pick comes first, so lookups by key find it before any row in Items.
    /// </summary>
    private IEnumerable<TItem> Kaynak => _seciliVar ? Items.Prepend(_secili!) : Items;

    /// <summary>
    /// If Value is set but found in neither the cached pick nor Items, and SelectedText is given,
    /// SelectedText is shown; otherwise CalsalorLookupSecim.Metin builds the text, receiving
    /// E.Pasif for inactive rows.
    /// </summary>
    private string SeciliMetin =>
        !CalsalorLookupSecim.Bos(Value) && !CalsalorLookupSecim.Bul(Kaynak, KeyOf, Value!).Bulundu && !string.IsNullOrEmpty(SelectedText)
            ? SelectedText!
            : CalsalorLookupSecim.Metin(Kaynak, KeyOf, TextOf, Value, IsActive, E.Pasif);

    /// <summary>
    /// True only when IsActive is given, the Value row is found, and that row is inactive; it feeds
    /// the input's CSS class.
    /// </summary>
    private bool SeciliPasif => IsActive is not null && CalsalorLookupSecim.Bul(Kaynak, KeyOf, Value!) is var (bulundu, s) && bulundu && !IsActive(s!);
    /// <summary>
    /// An inactive row gets the label appended; for example TextOf "Ankara" with E.Pasif "pasif"
    /// gives "Ankara · pasif".
    /// </summary>
    private string SatirMetni(TItem x) => IsActive is null || IsActive(x) ? TextOf(x) : $"{TextOf(x)} · {E.Pasif}";

    /// <summary>
    /// Layout: a wrapper div holds an input-group with one of two inputs plus the optional clear
    /// and browse buttons, then the listbox in server mode; the modal is emitted after the wrapper.
    /// Sequence numbers are fixed per source position for Blazor's diffing, so edits must keep each
    /// one distinct.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "calsalor-lookup-kap " + (Compact ? "calsalor-lookup-kap--kompakt" : null));
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "input-group calsalor-lookup " + (Compact ? "input-group-sm" : null));
        // The two inputs use different sequence numbers, so a change of mode replaces the element
        // rather than patching it.
        if (SunucuModu)
        {
            builder.OpenElement(4, "input");
            builder.AddMultipleAttributes(5, GirisNitelikleri);
            builder.AddAttribute(6, "id", Id);
            builder.AddAttribute(7, "class", CalsalorLookupGorunum.GirisSinifi(true, SeciliPasif, Invalid, Compact, EkSinif));
            builder.AddAttribute(8, "role", "combobox");
            builder.AddAttribute(9, "autocomplete", "off");
            builder.AddAttribute(10, "aria-autocomplete", "list");
            builder.AddAttribute(11, "aria-expanded", _oneriAcik ? "true" : "false");
            builder.AddAttribute(12, "aria-controls", ListeId);
            // Points at the highlighted li, whose id is built the same way in the row loop; for
            // example _vurgu 2 gives "calsalor-lookup-kayit-oneri-2".
            builder.AddAttribute(13, "aria-activedescendant", _oneriAcik && _vurgu >= 0 ? $"{ListeId}-{_vurgu}" : null);
            builder.AddAttribute(14, "aria-invalid", Invalid ? "true" : null);
            // Blazor renders a bool attribute only when it is true, so false leaves readonly off.
            builder.AddAttribute(15, "readonly", Readonly);
            builder.AddAttribute(16, "value", _metin);
            builder.AddAttribute(17, "placeholder", Readonly ? null : Placeholder ?? E.YazIpucu);
            builder.AddAttribute(18, "disabled", Disabled);
            builder.AddAttribute(19, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, YazildiAsync));
            // The box's value follows what the browser sent, so typed text is not written back
            // over keys pressed since (fast typing would lose characters).
            builder.SetUpdatesAttributeName("value");
            // Arrow keys, Enter, Escape and F4 on the input drive the suggestion list and the
            // browse panel through OneriTusAsync.
            builder.AddAttribute(20, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OneriTusAsync));
            builder.AddAttribute(21, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, OdakGittiAsync));
            builder.AddAttribute(22, "title", SeciliMetin);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(23, "input");
            builder.AddMultipleAttributes(24, GirisNitelikleri);
            builder.AddAttribute(25, "id", Id);
            builder.AddAttribute(26, "class", CalsalorLookupGorunum.GirisSinifi(false, SeciliPasif, Invalid, Compact, EkSinif));
            // The client-mode input is always read-only; a value can only be chosen through the
            // modal.
            builder.AddAttribute(27, "readonly");
            builder.AddAttribute(28, "value", SeciliMetin);
            builder.AddAttribute(29, "placeholder", Readonly ? null : Placeholder ?? E.Sec);
            builder.AddAttribute(30, "aria-invalid", Invalid ? "true" : null);
            builder.AddAttribute(31, "aria-readonly", Readonly ? "true" : null);
            builder.AddAttribute(32, "disabled", Disabled);
            // A click opens the modal through Ac, which gives no start text and does not focus the
            // grid search.
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Ac));
            builder.AddAttribute(34, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, TusAsync));
            builder.AddAttribute(35, "aria-haspopup", "dialog");
            builder.AddAttribute(36, "title", SeciliMetin);
            builder.CloseElement();
        }
        // The clear button appears only for an editable, enabled field with AllowClear and a
        // non-empty Value.
        if (!Readonly && AllowClear && !CalsalorLookupSecim.Bos(Value) && !Disabled)
        {
            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "type", "button");
            builder.AddAttribute(39, "class", "btn btn-outline-secondary");
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TemizleAsync));
            builder.AddAttribute(41, "tabindex", DugmeSekme);
            builder.AddAttribute(42, "title", E.Temizle);
            builder.AddAttribute(43, "aria-label", E.Temizle);
            builder.AddMarkupContent(44, "<i class=\"bi bi-x-lg\" aria-hidden=\"true\"></i>");
            builder.CloseElement();
        }
        // The browse button is hidden when Readonly and only disabled when Disabled.
        if (!Readonly)
        {
            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "type", "button");
            builder.AddAttribute(47, "class", "btn btn-outline-secondary");
            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcAsync));
            builder.AddAttribute(49, "disabled", Disabled);
            builder.AddAttribute(50, "tabindex", DugmeSekme);
            builder.AddAttribute(51, "title", E.Gozat);
            builder.AddAttribute(52, "aria-label", E.Gozat);
            builder.AddMarkupContent(53, "<i class=\"bi bi-search\" aria-hidden=\"true\"></i>");
            builder.CloseElement();
        }
        builder.CloseElement();
        // The listbox is rendered only in server mode while open, inside the wrapper but after the
        // input-group.
        if (SunucuModu && _oneriAcik)
        {
            builder.OpenElement(54, "ul");
            builder.AddAttribute(55, "id", ListeId);
            builder.AddAttribute(56, "class", CalsalorLookupGorunum.ListeSinifi(Compact, ListClass));
            builder.AddAttribute(57, "role", "listbox");
            builder.AddAttribute(58, "aria-label", Title ?? E.Sec);
            // Precedence is spinner while searching, then EmptyContent or the empty text when
            // there are no results, then the rows.
            if (_araniyor)
            {
                builder.OpenElement(59, "li");
                builder.AddAttribute(60, "class", "calsalor-lookup-liste__bilgi");
                builder.AddAttribute(61, "aria-live", "polite");
                builder.AddMarkupContent(62, "<span class=\"spinner-border spinner-border-sm me-2\" aria-hidden=\"true\"></span>");
                builder.AddContent(63, E.Araniyor);
                builder.CloseElement();
            }
            else if (_oneriler.Count == 0)
            {
                if (EmptyContent is not null)
                {
                    builder.AddContent(64, EmptyContent);
                }
                else
                {
                    builder.OpenElement(65, "li");
                    builder.AddAttribute(66, "class", "calsalor-lookup-liste__bilgi");
                    builder.AddAttribute(67, "aria-live", "polite");
                    builder.AddContent(68, EmptyText ?? E.SonucYok);
                    builder.CloseElement();
                }
            }
            else
            {
                for (var i = 0; i < _oneriler.Count; i++)
                {
                    // x is declared inside the loop body, so each mousedown handler closes over
                    // its own row rather than the last one.
                    var x = _oneriler[i];
                    builder.OpenElement(69, "li");
                    builder.AddAttribute(70, "id", $"{ListeId}-{i}");
                    builder.AddAttribute(71, "role", "option");
                    builder.AddAttribute(72, "aria-selected", i == _vurgu ? "true" : "false");
                    builder.AddAttribute(73, "class", "calsalor-lookup-liste__oge " + (i == _vurgu ? "is-aktif" : null) + " "
                        + (IsActive is not null && !IsActive(x) ? "calsalor-lookup-liste__oge--pasif" : null));
                    // The pick fires on mousedown with default prevented, so the input keeps focus
                    // and SecAsync runs before the focusout handler's delayed close checks
                    // _oneriAcik.
                    builder.AddAttribute(74, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => SecAsync(x)));
                    builder.AddEventPreventDefaultAttribute(75, "onmousedown", true);
                    builder.AddContent(76, SatirMetni(x));
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // The modal is always part of the tree; _acik opens it, and its close event goes to Kapat.
        builder.OpenComponent<CalsalorModal>(78);
        builder.AddComponentParameter(79, "Open", _acik);
        builder.AddComponentParameter(80, "OnClose", EventCallback.Factory.Create(this, Kapat));
        builder.AddComponentParameter(81, "Title", Title ?? E.Sec);
        builder.AddComponentParameter(82, "Icon", "bi-search");
        builder.AddComponentParameter(83, "Width", "min(960px,96vw)");
        builder.AddComponentParameter(84, "Height", "min(640px,88vh)");
        builder.AddComponentParameter(85, "L_Close", E.Kapat);
        builder.AddAttribute(86, "Body", (RenderFragment)(govde =>
        {
            govde.OpenElement(87, "div");
            govde.AddAttribute(88, "class", "calsalor-lookup-grid");
            // Keys pressed anywhere in the grid area reach GozatTusAsync for highlight movement
            // and Enter.
            govde.AddAttribute(89, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, GozatTusAsync));
            govde.OpenComponent<CalsalorGrid<TItem>>(90);
            govde.AddComponentParameter(91, "Items", Gorunen);
            govde.AddComponentParameter(92, "Columns", Columns);
            govde.AddComponentParameter(93, "GridKey", "secici-" + GridKey);
            govde.AddComponentParameter(94, "Title2", Title ?? "");
            govde.AddComponentParameter(95, "SearchPlaceholder", E.AraIpucu);
            govde.AddComponentParameter(96, "Fill", true);
            govde.AddComponentParameter(97, "RowClass", (Func<TItem, string?>)SatirSinifi);
            govde.AddComponentParameter(98, "EmptyText", EmptyText);
            govde.AddComponentParameter(99, "InitialSearch", _gozatBaslangic);
            // The grid is given a minimum server-search length of 1 along with the callback, which
            // is null in client mode.
            govde.AddComponentParameter(100, "OnServerSearch", GozatArama);
            govde.AddComponentParameter(101, "ServerSearchMinLength", 1);
            // Marks the keyboard-highlighted row, or the Value row when nothing is highlighted.
            govde.AddComponentParameter(102, "IsSelected", (Func<TItem, bool>)GozatSecili);
            govde.AddComponentParameter(103, "OnRowClick", EventCallback.Factory.Create<TItem>(this, SecAsync));
            // Stores the grid reference that OnAfterRenderAsync and GozatTusAsync need.
            govde.AddComponentReferenceCapture(104, deger => _grid = (CalsalorGrid<TItem>)deger);
            govde.CloseComponent();
            govde.CloseElement();

            govde.OpenElement(106, "div");
            govde.AddAttribute(107, "class", "calsalor-lookup-alt");
            govde.OpenElement(108, "span");
            govde.AddAttribute(109, "class", "form-text");
            govde.AddContent(110, E.Ipucu);
            govde.CloseElement();
            if (OnBrowse is not null)
            {
                govde.OpenElement(111, "span");
                govde.AddAttribute(112, "class", "calsalor-lookup-sayfa");
                govde.OpenElement(113, "span");
                govde.AddAttribute(114, "class", "form-text");
                // E.KayitSayisi receives loaded and total counts formatted with N0; for example 50
                // loaded of a total of 1234 under a Turkish culture gives "50" and "1.234". A null
                // total repeats the loaded count.
                govde.AddContent(115, string.Format(CultureInfo.CurrentCulture, E.KayitSayisi,
                    _gozatListe.Count.ToString("N0", CultureInfo.CurrentCulture),
                    (_gozatToplam ?? _gozatListe.Count).ToString("N0", CultureInfo.CurrentCulture)));
                govde.CloseElement();
                // The "more" button appears only when DahaVar said more pages exist, and it is
                // disabled while a load runs.
                if (_dahaVar)
                {
                    govde.OpenElement(116, "button");
                    govde.AddAttribute(117, "type", "button");
                    govde.AddAttribute(118, "class", "btn btn-sm btn-outline-secondary");
                    govde.AddAttribute(119, "data-calsalor-lookup-daha");
                    govde.AddAttribute(120, "disabled", _gozatYukleniyor);
                    govde.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DahaFazlaAsync));
                    govde.AddContent(122, E.DahaFazla);
                    govde.CloseElement();
                }
                govde.CloseElement();
            }
            // The switch is offered only when the source list contains inactive rows.
            if (_pasifSayisi > 0)
            {
                govde.OpenElement(123, "div");
                govde.AddAttribute(124, "class", "form-check form-switch mb-0");
                govde.OpenElement(125, "input");
                govde.AddAttribute(126, "class", "form-check-input");
                govde.AddAttribute(127, "type", "checkbox");
                govde.AddAttribute(128, "role", "switch");
                govde.AddAttribute(129, "id", AnahtarKimligi + "-pasif");
                // The checked state is rendered from _pasifleriGoster; changes come back through
                // PasifDegisti rather than a binding.
                govde.AddAttribute(130, "checked", _pasifleriGoster);
                govde.AddAttribute(131, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PasifDegisti));
                govde.CloseElement();
                govde.OpenElement(133, "label");
                govde.AddAttribute(134, "class", "form-check-label small");
                govde.AddAttribute(135, "for", AnahtarKimligi + "-pasif");
                govde.AddContent(136, E.PasifleriGoster);
                govde.AddContent(137, " (");
                govde.AddContent(138, _pasifSayisi.ToString(CultureInfo.CurrentCulture));
                govde.AddContent(139, ")");
                govde.CloseElement();
                govde.CloseElement();
            }
            govde.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs on every parameter update. The cached pick is dropped when the parent moved Value to
    /// another key, so a stale row cannot supply the text. Visible rows and the inactive count are
    /// then rebuilt, and the box text is refreshed unless the suggestion list is open.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (_seciliVar && !EqualityComparer<TKey>.Default.Equals(KeyOf(_secili!), Value!))
        {
            _seciliVar = false;
            _secili = default;
        }
        // Server mode shows browse results rather than Items in the grid.
        var liste = SunucuModu ? _gozatListe : Items;
        _pasifSayisi = CalsalorLookupSecim.PasifSayisi(liste, IsActive);
        Gorunen = CalsalorLookupSecim.Gorunen(liste, KeyOf, Value, IsActive, _pasifleriGoster);
        if (!_oneriAcik) _metin = SeciliMetin;   // @bind-Value değişince kutu da güncellenir
    }

    /// <summary>
    /// Same rebuild as in OnParametersSet, called after the switch changes or browse rows load.
    /// </summary>
    private void GorunenYenile()
    {
        var liste = SunucuModu ? _gozatListe : Items;
        _pasifSayisi = CalsalorLookupSecim.PasifSayisi(liste, IsActive);
        Gorunen = CalsalorLookupSecim.Gorunen(liste, KeyOf, Value, IsActive, _pasifleriGoster);
    }

    private string? SatirSinifi(TItem x) => IsActive is null || IsActive(x) ? null : "calsalor-lookup-pasif";

    private void PasifDegisti(ChangeEventArgs e)
    {
        // e.Value may arrive as a bool or as a string; bool.TryParse is case-insensitive, so
        // "true" and "True" both count, and anything else means false.
        _pasifleriGoster = e.Value is true || (e.Value as string is { } s && bool.TryParse(s, out var v) && v);
        GorunenYenile();
    }

    // ------------------------------------------------------------------ gözat

    private void Ac()
    {
        // Used by the client-mode input's click and keys; it opens with no start text and no focus
        // request.
        if (Disabled || Readonly) return;
        GozatHazirla(null, odakla: false);
    }

    private Task AcAsync()
    {
        // The start text comes from the typed text only in server mode with BrowseWithTypedText.
        // In client mode with that flag, arama is null but a start is given, so the grid opens
        // with "" and focused search.
        var arama = SunucuModu && BrowseWithTypedText ? CalsalorLookupArama.GozatBaslangici(_metin, SeciliMetin) : null;
        return GozatAcAsync(arama, odakla: BrowseWithTypedText, baslangicVer: BrowseWithTypedText);
    }

    /// <summary>
    /// Opens the same browse panel as the browse button. Callers that need the
    /// typed text pass it explicitly; otherwise the panel starts empty.
    /// </summary>
    public Task OpenBrowseAsync(string? search = null)
        => InvokeAsync(async () =>
        {
            // Runs on the renderer's context through InvokeAsync. It calls StateHasChanged itself
            // because the call does not come from a component event, so no render would otherwise
            // follow.
            await GozatAcAsync(CalsalorLookupArama.Normallestir(search), odakla: true, baslangicVer: true);
            StateHasChanged();
        });

    /// <summary>
    /// Client mode only prepares and opens the modal. Server mode first closes suggestions,
    /// restoring the box text, and then loads the first page for the start text.
    /// </summary>
    private async Task GozatAcAsync(string? arama, bool odakla, bool baslangicVer)
    {
        if (Disabled || Readonly) return;
        if (!SunucuModu)
        {
            // With baslangicVer false the grid gets no start text; with it true a null search
            // becomes "".
            GozatHazirla(baslangicVer ? (arama ?? "") : null, odakla);
            return;
        }
        OneriKapat(geriAl: true);                      // gözat açılırken öneri listesi açık kalmasın
        GozatHazirla(baslangicVer ? (arama ?? "") : null, odakla);
        // This first load passes no cancellation; a later search makes its result stale through
        // the version counter instead.
        await GozatAraAsync(arama, CancellationToken.None);
    }

    /// <summary>
    /// Clears any earlier keyboard highlight so that reopening starts from the Value row.
    /// </summary>
    private void GozatHazirla(string? baslangic, bool odakla)
    {
        _gozatVurguVar = false;
        _gozatVurgu = default;
        _gozatBaslangic = baslangic;
        _gozatOdakla = odakla;
        _acik = true;
    }

    private async Task TusAsync(KeyboardEventArgs e)
    {
        if (Readonly) return;
        // The client-mode field opens on Enter, Space, ArrowDown or F4; Delete and Backspace clear
        // it only when AllowClear is set.
        if (e.Key is "Enter" or " " or "ArrowDown" or "F4") Ac();
        else if (e.Key is "Delete" or "Backspace" && AllowClear)
            await TemizleAsync();
    }

    /// <summary>
    /// Loaded browse rows are kept; in server mode the next open reloads them through GozatAcAsync.
    /// </summary>
    private void Kapat()
    {
        _acik = false;
        _gozatBaslangic = null;
        _gozatVurguVar = false;
    }

    /// <summary>
    /// The keyboard highlight wins; without one, the row whose key equals a non-empty Value is
    /// marked.
    /// </summary>
    private bool GozatSecili(TItem x) =>
        _gozatVurguVar ? EqualityComparer<TKey>.Default.Equals(KeyOf(x), _gozatVurgu!)
        : !CalsalorLookupSecim.Bos(Value) && EqualityComparer<TKey>.Default.Equals(KeyOf(x), Value!);

    /// <summary>
    /// Navigates over the grid's FilteredItems so the arrows move within the rows the grid shows.
    /// Enter picks the highlighted row only if it is still among them.
    /// </summary>
    private async Task GozatTusAsync(KeyboardEventArgs e)
    {
        var satirlar = _grid?.FilteredItems ?? Gorunen;
        if (e.Key == "Enter")
        {
            if (_gozatVurguVar
                && CalsalorLookupSecim.Bul<TItem, TKey>(satirlar, KeyOf, _gozatVurgu!) is (true, var secilen))
                await SecAsync(secilen!);
        }
        else if (CalsalorLookupArama.GozatVurgu(satirlar, KeyOf, _gozatVurguVar, _gozatVurgu, Value, e.Key) is { } gidilen)
        {
            _gozatVurguVar = true;
            // The key of the target row is stored, not the index, so a later filter change does
            // not shift the highlight.
            _gozatVurgu = KeyOf(satirlar[gidilen]);
            _gozatKaydir = true;               // vurgulanan satır görünür olsun
        }
    }

    /// <summary>
    /// Each flag is cleared before the await, so a render that happens during the await does not
    /// repeat the focus or scroll.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_grid is null) return;
        if (_gozatOdakla && _acik)
        {
            _gozatOdakla = false;
            await _grid.FocusSearchAsync();
        }
        if (_gozatKaydir)
        {
            _gozatKaydir = false;
            await _grid.ScrollToSelectedAsync();
        }
    }

    /// <summary>
    /// The row is cached before ValueChanged so the parent's re-render finds a matching key in
    /// OnParametersSet and keeps it. OneriKapat runs without restore so _metin takes the row text
    /// instead of the old selection. ValueChanged fires before Secildi.
    /// </summary>
    private async Task SecAsync(TItem x)
    {
        _acik = false;
        _secili = x;
        _seciliVar = true;
        OneriKapat(geriAl: false);
        _metin = SatirMetni(x);
        await ValueChanged.InvokeAsync(KeyOf(x));
        await Secildi.InvokeAsync(x);
    }

    /// <summary>
    /// Clears the cache and the text before the callbacks, so the following OnParametersSet shows
    /// an empty box; both callbacks receive default.
    /// </summary>
    private async Task TemizleAsync()
    {
        _seciliVar = false;
        _secili = default;
        _metin = "";
        OneriKapat(geriAl: false);
        await ValueChanged.InvokeAsync(default);
        await Secildi.InvokeAsync(default);
    }

    /// <summary>
    /// Each keystroke opens the list, clears the highlight and starts a delayed search for the new
    /// text.
    /// </summary>
    private async Task YazildiAsync(ChangeEventArgs e)
    {
        if (Readonly) return;
        _metin = e.Value?.ToString() ?? "";
        _oneriAcik = true;
        _vurgu = -1;
        await OneriAraAsync(SearchDelayMs);
    }

    /// <summary>
    /// StateHasChanged shows the spinner before the wait. If the box still holds the selected text,
    /// null is sent so the search is not narrowed to it. A result the runner marks as not current
    /// is dropped, and the spinner state is left to the newer call or to OneriKapat. Otherwise the
    /// first result is highlighted.
    /// </summary>
    private async Task OneriAraAsync(int beklemeMs)
    {
        _araniyor = true;
        StateHasChanged();
        var (guncel, sonuc) = await _oneriKosucu.AraAsync(
            _metin == SeciliMetin ? null : _metin,   // seçili metin duruyorsa süzmeden ara
            beklemeMs, OnSearch);
        if (!guncel) return;
        _oneriler = sonuc;
        _araniyor = false;
        _vurgu = sonuc.Count > 0 ? 0 : -1;
    }

    // ------------------------------------------------------------ öneri tuşları

    private async Task OneriTusAsync(KeyboardEventArgs e)
    {
        if (Readonly) return;
        switch (e.Key)
        {
            // ArrowDown on a closed list opens it and searches at once with no delay; on an open
            // list it moves the highlight.
            case "ArrowDown": if (_oneriAcik) _vurgu = CalsalorLookupArama.Vurgu(_vurgu, _oneriler.Count, e.Key); else { _oneriAcik = true; _vurgu = -1; await OneriAraAsync(0); } break;
            case "ArrowUp": case "PageDown": case "PageUp": if (_oneriAcik) _vurgu = CalsalorLookupArama.Vurgu(_vurgu, _oneriler.Count, e.Key); break;
            // The bounds check keeps Enter from picking when the highlight is -1 or the list has
            // shrunk.
            case "Enter": if (_oneriAcik && _vurgu >= 0 && _vurgu < _oneriler.Count) await SecAsync(_oneriler[_vurgu]); break;
            case "Escape": if (_oneriAcik) OneriKapat(geriAl: true); break;
            // F4 opens the browse panel, using the typed text when BrowseWithTypedText is set.
            case "F4": await AcAsync(); break;
        }
    }

    /// <summary>
    /// If a pick happened during the delay, SecAsync has already closed the list and nothing more
    /// is done.
    /// </summary>
    private async Task OdakGittiAsync()
    {
        await Task.Delay(150);   // mousedown seçimi blur'dan önce koşar; yarış yok
        if (!_oneriAcik) return;   // zaten seçildi
        OneriKapat(geriAl: true);  // seçilmedi: kutuya seçili metin geri yazılır
        StateHasChanged();
    }

    /// <summary>
    /// Cancels any pending suggestion search so its late result is not applied. With geriAl the box
    /// returns to the selected text; without it the caller sets _metin.
    /// </summary>
    private void OneriKapat(bool geriAl)
    {
        _oneriKosucu.Iptal();
        _oneriAcik = false;
        _araniyor = false;
        _vurgu = -1;
        if (geriAl) _metin = SeciliMetin;
    }

    // --------------------------------------------------------------- sunucu modu

    private async Task GozatAraAsync(string? arama, CancellationToken ct)
    {
        // The normalized query is stored for paging, so DahaFazlaAsync asks for the same filter.
        _gozatArama = CalsalorLookupArama.Normallestir(arama);
        _gozatYukleniyor = true;
        // Example: search A takes version 1 and search B takes 2; when A's response arrives,
        // _gozatSurum is 2, so A returns and only B's finally clears the loading flag.
        var surum = ++_gozatSurum;
        try
        {
            if (OnBrowse is not null)
            {
                // The first page always starts at offset 0 with PageSize rows.
                var sayfa = await OnBrowse(new CalsalorLookupSorgu(_gozatArama, 0, PageSize), ct);
                if (surum != _gozatSurum) return;
                _gozatListe = sayfa.Items ?? [];
                _gozatToplam = sayfa.Toplam;
                _dahaVar = CalsalorLookupArama.DahaVar(_gozatListe.Count, sayfa.Toplam, _gozatListe.Count, PageSize);
            }
            else
            {
                // Without OnBrowse the browse panel reuses OnSearch through its own runner with no
                // delay: a single unpaged result, no total and no "more" button.
                var (guncel, sonuc) = await _gozatKosucu.AraAsync(_gozatArama, 0, OnSearch);
                // Return before GorunenYenile so an outdated result does not replace rows already
                // shown for the newer query; the newest search's finally clears the loading flag.
                if (!guncel || surum != _gozatSurum) return;   // daha yeni bir arama başladı
                _gozatListe = sonuc;
                _gozatToplam = null;
                _dahaVar = false;
            }
            GorunenYenile();
        }
        catch (OperationCanceledException) { }
        finally { if (surum == _gozatSurum) _gozatYukleniyor = false; }
    }

    /// <summary>
    /// Loads the next page at the current row count; for example 50 rows loaded with PageSize 50
    /// asks for offset 50 and appends the result. The loading guard refuses a second click while a
    /// page is still on its way.
    /// </summary>
    private async Task DahaFazlaAsync()
    {
        if (OnBrowse is null || _gozatYukleniyor) return;
        _gozatYukleniyor = true;
        try
        {
            var sayfa = await OnBrowse(new CalsalorLookupSorgu(_gozatArama, _gozatListe.Count, PageSize), CancellationToken.None);
            var yeni = sayfa.Items ?? [];
            _gozatListe = [.. _gozatListe, .. yeni];
            _gozatToplam = sayfa.Toplam;
            // DahaVar receives the new total, the page's own row count and PageSize, so it can
            // decide whether another page remains.
            _dahaVar = CalsalorLookupArama.DahaVar(_gozatListe.Count, sayfa.Toplam, yeni.Count, PageSize);
            GorunenYenile();
        }
        finally { _gozatYukleniyor = false; }
    }

    /// <summary>
    /// Releases both search runners.
    /// </summary>
    public void Dispose()
    {
        _oneriKosucu.Dispose();
        _gozatKosucu.Dispose();
    }
}
