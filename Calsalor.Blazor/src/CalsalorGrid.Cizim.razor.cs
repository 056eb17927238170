/*
 * Builds the grid's markup from its prepared state: toolbar, optional grouping bar, a
 * server-search notice, a table whose header carries a per-column filter row, one row per visual
 * entry, an optional grand-total footer and a record count. The render methods read fields such as
 * _visuals, _filtered, _groups and the menu flags. Interactions are wired to callbacks created
 * with this component as receiver, so each handled event re-renders the grid. Popups are opened by
 * those flags, and small helpers such as MenuDugmesi, MenuOgesi and Ikon are emitted inside nested
 * render fragments with their own sequence numbers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Calsalor.Blazor;

/// <summary>
/// <see cref="CalsalorGrid{TItem}"/>'in çizimi: araç çubuğu (arama, hızlı tarih aralığı, grupla, kolonlar,
/// görünümler, Excel/yazdır), gruplama çubuğu, başlık + filtre satırı, satırlar (grup başlık/toplam dahil),
/// genel toplam ve kayıt sayısı. Açılır menüler <c>data-calsalor-pop</c> düğmesiyle açılır;
/// dışına tıklanınca <c>calsalorGrid.popDismiss</c> kapatır.
/// </summary>
public partial class CalsalorGrid<TItem>
{
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "calsalor-grid" + (Fill ? " calsalor-grid--fill" : ""));
        b.AddAttribute(2, "data-grid-key", GridKey);

        AracCubugu(b);
        // The grouping bar is left out in tree mode even when grouping is enabled.
        if (EnableGrouping && !EnableTree) { GrupCubugu(b); }

        // The notice needs both a server search handler and an active server query. It shows the
        // query and the number of items currently loaded.
        if (OnServerSearch != null && !string.IsNullOrEmpty(_serverQuery))
        {
            b.OpenElement(3, "div");
            b.AddAttribute(4, "class", "calsalor-grid-info calsalor-noprint");
            b.AddContent(5, string.Format(_e.SunucuAramaBilgi, _serverQuery, Items.Count));
            b.CloseElement();
        }

        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "calsalor-grid-scroll");
        b.OpenElement(8, "table");
        b.AddAttribute(9, "class", "calsalor-grid-table");
        // The table's element reference is captured into _tableRef on each render.
        b.AddElementReferenceCapture(10, r => _tableRef = r);
        Baslik(b);

        b.OpenElement(11, "tbody");
        var cols = VisibleCols;
        // With no visual rows, a single placeholder cell spans every visible column, with a
        // minimum of one, so an empty column list still yields a valid cell. An empty EmptyText
        // falls back to a dash.
        if (_visuals.Count == 0)
        {
            b.OpenElement(12, "tr");
            b.OpenElement(13, "td");
            b.AddAttribute(14, "colspan", Math.Max(1, cols.Count));
            b.AddAttribute(15, "class", "calsalor-empty");
            b.AddContent(16, string.IsNullOrEmpty(EmptyText) ? "—" : EmptyText);
            b.CloseElement();
            b.CloseElement();
        }
        // VisualRow produces the fragment for each visual entry, in list order.
        foreach (var v in _visuals)
        {
            b.AddContent(17, VisualRow(v));
        }
        b.CloseElement();

        // Genel toplam: etiket ilk toplam kolonundan önceki kolonları kaplar.
        if (_grandTotal != null && _filtered.Count > 0 && cols.Count > 0)
        {
            // The label covers the columns before the first aggregate column, and a negative index
            // means there is none, so the label spans all columns. For example, with 5 columns and
            // the first aggregate at 2, the label has colspan 2 and value cells follow for columns
            // 2 to 4. With the first aggregate at 0, no label cell is written.
            var ilkAgg = FirstAggIndex();
            if (ilkAgg < 0) { ilkAgg = cols.Count; }
            b.OpenElement(18, "tfoot");
            b.OpenElement(19, "tr");
            b.AddAttribute(20, "class", "calsalor-grand-total");
            if (ilkAgg > 0)
            {
                b.OpenElement(21, "td");
                b.AddAttribute(22, "colspan", ilkAgg);
                // The label is the grand-total text followed by the filtered row count, formatted
                // with N0.
                b.AddContent(23, $"{_e.GenelToplam} ({_filtered.Count:N0})");
                b.CloseElement();
            }
            for (var i = ilkAgg; i < cols.Count; i++)
            {
                b.OpenElement(24, "td");
                b.AddAttribute(25, "class", NumCls(cols[i]));
                b.AddContent(26, AggText(cols[i], _grandTotal));
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement(); // table
        b.CloseElement(); // scroll

        b.OpenElement(27, "div");
        b.AddAttribute(28, "class", "calsalor-grid-foot calsalor-muted calsalor-small");
        // When filtered, the footer shows the filtered count over the total, as in 12 / 40;
        // otherwise it shows the total alone.
        b.AddContent(29, IsFiltered ? $"{_filtered.Count:N0} / {Items.Count:N0} {_e.Kayit}" : $"{Items.Count:N0} {_e.Kayit}");
        b.CloseElement();

        b.CloseElement(); // calsalor-grid
    }

    /// <summary>
    /// Both overloads build a mouse callback with this component as receiver, so finishing the
    /// action re-renders the grid. The second overload accepts async work.
    /// </summary>
    private EventCallback<MouseEventArgs> Tik(Action islem) => EventCallback.Factory.Create<MouseEventArgs>(this, islem);

    private EventCallback<MouseEventArgs> Tik(Func<Task> islem) => EventCallback.Factory.Create<MouseEventArgs>(this, islem);

    /// <summary>Açılır menüyü açan düğme (dış tıklama dinleyicisi bu düğmeleri yok sayar).</summary>
    private static void MenuDugmesi(RenderTreeBuilder b, string metin, bool acik, EventCallback<MouseEventArgs> tik, string? ek = null)
    {
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        // ek may be null, which leaves only the base classes.
        b.AddAttribute(2, "class", "calsalor-btn calsalor-btn--sm " + ek);
        b.AddAttribute(3, "data-calsalor-pop");
        b.AddAttribute(4, "aria-haspopup", "true");
        // aria-expanded mirrors the open flag passed in by the caller.
        b.AddAttribute(5, "aria-expanded", acik ? "true" : "false");
        b.AddAttribute(6, "onclick", tik);
        b.AddContent(7, metin);
        b.AddMarkupContent(8, " ▾");
        b.CloseElement();
    }

    private static void MenuOgesi(RenderTreeBuilder b, string metin, EventCallback<MouseEventArgs> tik, string? ikon = null)
    {
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", "dropdown-item");
        b.AddAttribute(3, "onclick", tik);
        // The icon is written as raw markup while metin is added as text, so only the icon class
        // name goes into the HTML unescaped.
        if (ikon != null) { b.AddMarkupContent(4, $"<i class=\"bi {ikon} me-1\" aria-hidden=\"true\"></i>"); }
        b.AddContent(5, metin);
        b.CloseElement();
    }

    private void AracCubugu(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "calsalor-grid-toolbar calsalor-noprint");

        b.OpenElement(2, "input");
        b.AddAttribute(3, "type", "search");
        b.AddAttribute(4, "class", "calsalor-input calsalor-input--sm calsalor-grid-search");
        b.AddAttribute(5, "placeholder", SearchPlaceholder ?? _e.AraIpucu);
        b.AddAttribute(6, "value", _search);
        // Typing goes to OnSearchChanged and key presses to OnSearchKey.
        b.AddAttribute(7, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchChanged));
        b.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKey));
        b.AddElementReferenceCapture(9, r => _searchRef = r);
        b.CloseElement();
        // The clear button exists only with a server search handler, and only while there is typed
        // text or an active server query.
        if (OnServerSearch != null && (_search.Length > 0 || _serverQuery != null))
        {
            b.OpenElement(10, "button");
            b.AddAttribute(11, "type", "button");
            b.AddAttribute(12, "class", "calsalor-btn calsalor-btn--sm");
            b.AddAttribute(13, "title", _e.AramaTemizle);
            b.AddAttribute(14, "aria-label", _e.AramaTemizle);
            b.AddAttribute(15, "onclick", Tik(SunucuAramaTemizleAsync));
            b.AddContent(16, "×");
            b.CloseElement();
        }

        // The quick date chips need both a value and a change handler; without a bound handler the
        // chips are not shown.
        if (HızlıTarihAraligi.HasValue && HızlıTarihAraligiChanged.HasDelegate)
        {
            b.OpenComponent<CalsalorAralikCipleri>(17);
            b.AddComponentParameter(18, nameof(CalsalorAralikCipleri.Value), HızlıTarihAraligi.Value);
            b.AddComponentParameter(19, nameof(CalsalorAralikCipleri.ValueChanged),
                EventCallback.Factory.Create<CalsalorAralik>(this, HızlıTarihAraligiDegistiAsync));
            b.AddComponentParameter(20, nameof(CalsalorAralikCipleri.StorageKey), HızlıTarihAraligiStorageKey);
            // The storage key, labels and disabled flag are passed through unchanged to the chips.
            b.AddComponentParameter(21, nameof(CalsalorAralikCipleri.Etiketler), HızlıTarihAraligiEtiketleri);
            b.AddComponentParameter(22, nameof(CalsalorAralikCipleri.Disabled), HızlıTarihAraligiDisabled);
            b.CloseComponent();
        }

        if (ToolbarExtra != null)
        {
            b.OpenElement(23, "div");
            b.AddAttribute(24, "class", "calsalor-row calsalor-gap-2");
            b.AddContent(25, ToolbarExtra);
            b.CloseElement();
        }

        b.OpenElement(26, "div");
        b.AddAttribute(27, "class", "calsalor-row calsalor-gap-2 calsalor-ms-auto");

        // The grouping menu is hidden in tree mode, matching the grouping bar.
        if (EnableGrouping && !EnableTree)
        {
            b.OpenElement(28, "div");
            b.AddAttribute(29, "class", "calsalor-dd");
            b.AddContent(30, rb => MenuDugmesi(rb, _e.Grupla, _grpOpen, Tik(() => MenuAcKapa(ref _grpOpen))));
            if (_grpOpen)
            {
                b.OpenElement(31, "div");
                b.AddAttribute(32, "class", "calsalor-grid-pop");
                // Only groupable columns that are not already in _groups are offered, so a column
                // cannot be added as a group twice.
                foreach (var c in DataCols.Where(c => c.Gruplanabilir && !_groups.Contains(c.ResolvedKey)))
                {
                    // The key is read into a local at render time, and the click handler captures
                    // that value.
                    var key = c.ResolvedKey;
                    b.AddContent(33, rb => MenuOgesi(rb, c.Title, Tik(() => AddGroup(key))));
                }
                b.CloseElement();
            }
            b.CloseElement();
        }

        b.OpenElement(34, "div");
        b.AddAttribute(35, "class", "calsalor-dd");
        // MenuAcKapa receives the flag field by reference, so one method serves the grouping,
        // column and export menus.
        b.AddContent(36, rb => MenuDugmesi(rb, _e.Kolonlar, _colOpen, Tik(() => MenuAcKapa(ref _colOpen))));
        if (_colOpen)
        {
            b.OpenElement(37, "div");
            b.AddAttribute(38, "class", "calsalor-grid-pop");
            // The inline right:0;left:auto anchors the popup to the right edge of its button; the
            // views and export popups use the same style.
            b.AddAttribute(39, "style", "right:0;left:auto");
            foreach (var c in DataCols)
            {
                var key = c.ResolvedKey;
                b.OpenElement(40, "label");
                b.AddAttribute(41, "class", "dropdown-item calsalor-row calsalor-gap-2");
                b.OpenElement(42, "input");
                b.AddAttribute(43, "type", "checkbox");
                // A column is checked while its key is absent from _hidden, and a change toggles
                // it by key.
                b.AddAttribute(44, "checked", !_hidden.Contains(key));
                b.AddAttribute(45, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleColumn(key)));
                b.CloseElement();
                b.AddContent(46, c.Title);
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();

        // The views menu is rendered only when _depo is present.
        if (_depo != null) { GorunumMenusu(b); }

        // EnablePrint is nullable. The menu exists if export is on or print is explicitly true,
        // and inside it a null EnablePrint follows EnableExport. Export on with print null gives
        // both Excel items and print. Export on with print false gives Excel only. Export off with
        // print true gives print only.
        if (EnableExport || EnablePrint == true)
        {
            b.OpenElement(47, "div");
            b.AddAttribute(48, "class", "calsalor-dd");
            // The button reads Excel when export is enabled, otherwise the print text.
            b.AddContent(49, rb => MenuDugmesi(rb, EnableExport ? "Excel" : _e.Yazdir, _xlsOpen, Tik(() => MenuAcKapa(ref _xlsOpen))));
            if (_xlsOpen)
            {
                b.OpenElement(50, "div");
                b.AddAttribute(51, "class", "calsalor-grid-pop");
                b.AddAttribute(52, "style", "right:0;left:auto");
                if (EnableExport)
                {
                    b.AddContent(53, rb => MenuOgesi(rb, _e.ExcelDuz, Tik(ExportExcelFlat), "bi-file-earmark-spreadsheet"));
                    b.AddContent(54, rb => MenuOgesi(rb, _e.ExcelGrup, Tik(ExportExcelFormatted), "bi-file-earmark-spreadsheet"));
                }
                if (EnablePrint ?? EnableExport)
                {
                    // The menu flag is cleared before PrintPdf is awaited.
                    b.AddContent(55, rb => MenuOgesi(rb, _e.Yazdir, Tik(async () => { _xlsOpen = false; await PrintPdf(); }), "bi-printer"));
                }
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement(); // sağ grup
        b.CloseElement(); // toolbar
    }

    private void GorunumMenusu(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "calsalor-dd");
        // While a view is applied, the button shows its name after the base text.
        b.AddContent(2, rb => MenuDugmesi(rb, _aktif == null ? _e.Gorunum : _e.Gorunum + ": " + _aktif.Ad, _gorOpen, Tik(GorunumAcKapa)));
        if (_gorOpen)
        {
            b.OpenElement(3, "div");
            b.AddAttribute(4, "class", "calsalor-grid-pop calsalor-gorunum-pop");
            b.AddAttribute(5, "style", "right:0;left:auto");
            // An empty list still renders the save, save-as and reset items below the notice.
            if (_sablonlar.Count == 0)
            {
                b.OpenElement(6, "div");
                b.AddAttribute(7, "class", "calsalor-muted calsalor-small dropdown-item");
                b.AddContent(8, _e.GorunumYok);
                b.CloseElement();
            }
            foreach (var sablon in _sablonlar)
            {
                b.OpenElement(9, "div");
                // Keying rows by view id keeps each row's elements, including an open rename
                // input, tied to its view as views are added, removed or reordered.
                b.SetKey(sablon.Id);
                b.AddAttribute(10, "class", "calsalor-gorunum" + (_aktif?.Id == sablon.Id ? " calsalor-gorunum--aktif" : ""));
                // A row is in rename mode when _adlandirId equals its id. The input edits
                // _adlandirAd, and the tick button calls AdlandirAsync.
                if (_adlandirId == sablon.Id)
                {
                    b.OpenElement(11, "input");
                    b.AddAttribute(12, "class", "calsalor-input calsalor-input--sm");
                    b.AddAttribute(13, "value", _adlandirAd);
                    // Typing only updates _adlandirAd; nothing is applied until the tick or a key
                    // that AdlandirTus handles.
                    b.AddAttribute(14, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _adlandirAd = e.Value?.ToString() ?? ""));
                    b.AddAttribute(15, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => AdlandirTus(e, sablon)));
                    b.CloseElement();
                    b.OpenElement(16, "button");
                    b.AddAttribute(17, "type", "button");
                    b.AddAttribute(18, "class", "calsalor-btn calsalor-btn--sm");
                    b.AddAttribute(19, "onclick", Tik(() => AdlandirAsync(sablon)));
                    b.AddContent(20, "✓");
                    b.CloseElement();
                }
                else
                {
                    b.OpenElement(21, "button");
                    b.AddAttribute(22, "type", "button");
                    b.AddAttribute(23, "class", "dropdown-item calsalor-gorunum__ad");
                    b.AddAttribute(24, "onclick", Tik(() => UygulaAsync(sablon)));
                    if (sablon.Varsayilan) { b.AddMarkupContent(25, "<i class=\"bi bi-star-fill me-1\" aria-hidden=\"true\"></i>"); }
                    b.AddContent(26, sablon.Ad);
                    b.CloseElement();
                    // The star button's tooltip depends on whether this view is currently the
                    // default.
                    Ikon(b, 27, sablon.Varsayilan ? _e.GorunumVarsayilanKaldir : _e.GorunumVarsayilan, sablon.Varsayilan ? "bi-star-fill" : "bi-star", Tik(() => VarsayilanAsync(sablon)));
                    // Starting a rename copies the current name into the edit buffer and drops any
                    // pending delete confirmation.
                    Ikon(b, 28, _e.GorunumYenidenAdlandir, "bi-pencil", Tik(() => { _adlandirId = sablon.Id; _adlandirAd = sablon.Ad; _silBekleyen = null; }));
                    Ikon(b, 29, _e.GorunumSil, "bi-trash", Tik(() => SilAsync(sablon)));
                }
                // Delete is confirmed inline. This strip appears while _silBekleyen holds the
                // view's id; its delete button calls SilOnaylandiAsync, and × clears the pending
                // id.
                if (_silBekleyen == sablon.Id)
                {
                    b.OpenElement(30, "div");
                    b.AddAttribute(31, "class", "calsalor-gorunum__sil");
                    b.AddContent(32, string.Format(_e.GorunumSilOnay, sablon.Ad));
                    b.OpenElement(33, "button");
                    b.AddAttribute(34, "type", "button");
                    b.AddAttribute(35, "class", "calsalor-btn calsalor-btn--sm calsalor-btn--danger");
                    b.AddAttribute(36, "onclick", Tik(() => SilOnaylandiAsync(sablon)));
                    b.AddContent(37, _e.GorunumSil);
                    b.CloseElement();
                    b.OpenElement(38, "button");
                    b.AddAttribute(39, "type", "button");
                    b.AddAttribute(40, "class", "calsalor-btn calsalor-btn--sm");
                    b.AddAttribute(41, "onclick", Tik(() => { _silBekleyen = null; }));
                    b.AddContent(42, "×");
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
            }

            b.AddMarkupContent(43, "<hr class=\"dropdown-divider\">");
            // Saving over the current view is offered only while a view is active.
            if (_aktif != null)
            {
                b.AddContent(44, rb => MenuOgesi(rb, _e.GorunumKaydet, Tik(KaydetAsync), "bi-save"));
            }
            // _yeniAd also serves as a mode flag. Null shows the save-as item, which sets it to an
            // empty string and so puts the name input in its place.
            if (_yeniAd == null)
            {
                b.AddContent(45, rb => MenuOgesi(rb, _e.GorunumFarkliKaydet, Tik(() => { _yeniAd = ""; }), "bi-plus-lg"));
            }
            else
            {
                b.OpenElement(46, "div");
                b.AddAttribute(47, "class", "calsalor-gorunum");
                b.OpenElement(48, "input");
                b.AddAttribute(49, "class", "calsalor-input calsalor-input--sm");
                b.AddAttribute(50, "placeholder", _e.GorunumAdi);
                // The name length is capped at CalsalorGridSablonAdi.AzamiUzunluk characters.
                b.AddAttribute(51, "maxlength", CalsalorGridSablonAdi.AzamiUzunluk);
                b.AddAttribute(52, "value", _yeniAd);
                b.AddAttribute(53, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _yeniAd = e.Value?.ToString() ?? ""));
                b.AddAttribute(54, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, FarkliKaydetTus));
                b.CloseElement();
                b.OpenElement(55, "button");
                b.AddAttribute(56, "type", "button");
                b.AddAttribute(57, "class", "calsalor-btn calsalor-btn--sm calsalor-btn--primary");
                b.AddAttribute(58, "onclick", Tik(FarkliKaydetAsync));
                b.AddContent(59, _e.GorunumKaydet);
                b.CloseElement();
                b.CloseElement();
            }
            b.AddContent(60, rb => MenuOgesi(rb, _e.GorunumSifirla, Tik(SifirlaAsync), "bi-arrow-counterclockwise"));
            // An error from a view operation is shown in an element with role alert.
            if (_gorHata != null)
            {
                b.OpenElement(61, "div");
                b.AddAttribute(62, "class", "calsalor-gorunum__hata");
                b.AddAttribute(63, "role", "alert");
                b.AddContent(64, _gorHata);
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Emits an icon-only button inside its own fragment, so its inner sequence numbers stay
    /// independent while seq places it in the parent. The label serves as both tooltip and
    /// accessible name.
    /// </summary>
    private static void Ikon(RenderTreeBuilder b, int seq, string baslik, string ikon, EventCallback<MouseEventArgs> tik)
        => b.AddContent(seq, rb =>
        {
            rb.OpenElement(0, "button");
            rb.AddAttribute(1, "type", "button");
            rb.AddAttribute(2, "class", "calsalor-btn calsalor-btn--sm calsalor-btn--icon");
            rb.AddAttribute(3, "title", baslik);
            rb.AddAttribute(4, "aria-label", baslik);
            rb.AddAttribute(5, "onclick", tik);
            rb.AddMarkupContent(6, $"<i class=\"bi {ikon}\" aria-hidden=\"true\"></i>");
            rb.CloseElement();
        });

    private void GrupCubugu(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "calsalor-groupbar calsalor-noprint");
        // Browsers fire drop only on targets whose dragover default was prevented. The
        // prevent-default flag does that work; the handler itself is empty.
        b.AddAttribute(2, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, () => { }));
        b.AddEventPreventDefaultAttribute(3, "ondragover", true);
        b.AddAttribute(4, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, DropOnGroupbar));
        b.OpenElement(5, "span");
        b.AddAttribute(6, "class", "calsalor-muted");
        b.AddContent(7, _e.Gruplama + ":");
        b.CloseElement();
        // A hint replaces the chips while nothing is grouped.
        if (_groups.Count == 0)
        {
            b.OpenElement(8, "span");
            b.AddAttribute(9, "class", "calsalor-muted calsalor-small");
            b.AddContent(10, _e.GruplamaIpucu);
            b.CloseElement();
        }
        for (var i = 0; i < _groups.Count; i++)
        {
            // The loop index is copied because lambdas capturing i itself would all see its final
            // value once the loop ends.
            var idx = i;
            var key = _groups[i];
            b.OpenElement(11, "span");
            // Chips are keyed by column key, so reordering groups moves the existing elements.
            b.SetKey(key);
            b.AddAttribute(12, "class", "calsalor-group-chip calsalor-dd");
            b.AddAttribute(13, "draggable", "true");
            b.AddAttribute(14, "title", _e.GrupCipBaslik);
            b.AddAttribute(15, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => { _dragGroupKey = key; }));
            // A drop on a chip calls MoveGroup with this chip's key. Stopping propagation keeps
            // the bar's own drop handler from also running.
            b.AddAttribute(16, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => MoveGroup(key)));
            b.AddEventStopPropagationAttribute(17, "ondrop", true);
            b.OpenElement(18, "button");
            b.AddAttribute(19, "type", "button");
            b.AddAttribute(20, "class", "calsalor-group-chip__ad");
            b.AddAttribute(21, "data-calsalor-pop");
            // _pillMenu holds the index of the chip whose menu is open; setting it to -1 closes
            // the menu.
            b.AddAttribute(22, "aria-expanded", _pillMenu == idx ? "true" : "false");
            b.AddAttribute(23, "onclick", Tik(() => PillMenuAcKapa(idx)));
            b.AddContent(24, Title(key));
            b.AddMarkupContent(25, " ▾");
            b.CloseElement();
            b.OpenElement(26, "button");
            b.AddAttribute(27, "type", "button");
            b.AddAttribute(28, "class", "calsalor-group-chip__sil");
            b.AddAttribute(29, "aria-label", "×");
            b.AddAttribute(30, "onclick", Tik(() => RemoveGroup(key)));
            b.AddContent(31, "×");
            b.CloseElement();
            if (_pillMenu == idx)
            {
                b.OpenElement(32, "div");
                b.AddAttribute(33, "class", "calsalor-grid-pop");
                // Expand and collapse act on this chip's level index and then close its menu.
                b.AddContent(34, rb => MenuOgesi(rb, _e.Genislet, Tik(() => { ExpandLevel(idx); _pillMenu = -1; }), "bi-arrows-expand"));
                b.AddContent(35, rb => MenuOgesi(rb, _e.Daralt, Tik(() => { CollapseLevel(idx); _pillMenu = -1; }), "bi-arrows-collapse"));
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void Baslik(RenderTreeBuilder b)
    {
        var cols = VisibleCols;
        b.OpenElement(0, "thead");
        b.OpenElement(1, "tr");
        b.AddAttribute(2, "class", "calsalor-head-row");
        foreach (var col in cols)
        {
            var key = col.ResolvedKey;
            b.OpenElement(3, "th");
            b.AddAttribute(4, "data-col", key);
            b.AddAttribute(5, "style", col.Width == null ? null : "width:" + col.Width);
            // Sort styling is left off for action-only columns and in tree mode; NumCls supplies
            // the remaining class.
            b.AddAttribute(6, "class", (col.ActionOnly || EnableTree ? "" : "calsalor-sortable ") + NumCls(col));
            // A null value makes Blazor omit the attribute. Action-only columns are therefore not
            // draggable, and a column without a width gets no style.
            b.AddAttribute(7, "draggable", col.ActionOnly ? null : "true");
            b.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => OnHeaderClick(col, e)));
            b.AddAttribute(9, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => { _dragColKey = key; }));
            b.AddAttribute(10, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, () => { }));
            b.AddEventPreventDefaultAttribute(11, "ondragover", true);
            // Dropping a dragged header here calls MoveColumn with this column's key; the
            // prevented dragover above lets the drop fire.
            b.AddAttribute(12, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => MoveColumn(key)));
            b.AddContent(13, col.Title);
            b.AddContent(14, " ");
            b.AddContent(15, SortIndicator(key));
            b.CloseElement();
        }
        b.CloseElement();

        // The filter row renders only if at least one column is not action-only. Action-only
        // columns still get an empty cell, so the row lines up with the header.
        if (cols.Any(c => !c.ActionOnly))
        {
            b.OpenElement(16, "tr");
            b.AddAttribute(17, "class", "calsalor-filter-row calsalor-noprint");
            foreach (var col in cols)
            {
                var key = col.ResolvedKey;
                b.OpenElement(18, "th");
                // The cell is marked while its set or date popup is open.
                b.AddAttribute(19, "class", _setOpen == key || _dateOpen == key ? "calsalor-th-pop-open" : null);
                if (!col.ActionOnly)
                {
                    if (col.Filter == CalsalorColFilterKind.Set) { SetFiltresi(b, key); }
                    else if (col.Filter == CalsalorColFilterKind.Date) { TarihFiltresi(b, key); }
                    else
                    {
                        b.OpenElement(20, "input");
                        b.AddAttribute(21, "class", "calsalor-input calsalor-input--sm");
                        b.AddAttribute(22, "placeholder", _e.Filtre);
                        // The text box shows the stored filter for this key, or an empty string
                        // when there is none.
                        b.AddAttribute(23, "value", _colFilters.TryGetValue(key, out var f) ? f : "");
                        b.AddAttribute(24, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnColFilter(key, e)));
                        b.CloseElement();
                    }
                }
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void SetFiltresi(RenderTreeBuilder b, string key)
    {
        var values = DistinctSetOf(key);
        var secili = SelectedSet(key);
        // All-selected means every distinct value is in the selection; extra selected values not
        // in the list do not count. For values A, B and C with A and C selected, the button is
        // highlighted and reads 2/3.
        var hepsi = secili.Count >= values.Count && values.All(secili.Contains);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "calsalor-dd calsalor-setfilter");
        b.AddAttribute(2, "data-set-filter", key);
        b.OpenElement(3, "button");
        b.AddAttribute(4, "type", "button");
        b.AddAttribute(5, "class", "calsalor-btn calsalor-btn--sm calsalor-w-100 " + (hepsi ? "" : "calsalor-btn--primary calsalor-setfilter--active"));
        b.AddAttribute(6, "data-calsalor-pop");
        b.AddAttribute(7, "aria-haspopup", "true");
        b.AddAttribute(8, "aria-expanded", _setOpen == key ? "true" : "false");
        b.AddAttribute(9, "onclick", Tik(() => ToggleSetOpen(key)));
        b.AddContent(10, hepsi ? _e.SetFiltre : $"{values.Count(secili.Contains)}/{values.Count}");
        b.AddMarkupContent(11, " ▾");
        b.CloseElement();
        if (_setOpen == key)
        {
            b.OpenElement(12, "div");
            // PopAlignLeft decides whether the popup gets the left-aligned class.
            b.AddAttribute(13, "class", "calsalor-grid-pop calsalor-setfilter-pop " + (PopAlignLeft(key) ? "calsalor-pop-l" : ""));
            b.OpenElement(14, "label");
            b.AddAttribute(15, "class", "dropdown-item calsalor-row calsalor-gap-2 calsalor-setfilter-all");
            b.OpenElement(16, "input");
            b.AddAttribute(17, "type", "checkbox");
            b.AddAttribute(18, "checked", hepsi);
            b.AddAttribute(19, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleSetAll(key)));
            b.CloseElement();
            b.AddContent(20, _e.Tumu);
            b.CloseElement();
            b.OpenElement(21, "div");
            b.AddAttribute(22, "class", "calsalor-setfilter-list");
            foreach (var v in values)
            {
                b.OpenElement(23, "label");
                b.AddAttribute(24, "class", "dropdown-item calsalor-row calsalor-gap-2");
                b.OpenElement(25, "input");
                b.AddAttribute(26, "type", "checkbox");
                b.AddAttribute(27, "checked", secili.Contains(v));
                b.AddAttribute(28, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleSetValue(key, v)));
                b.CloseElement();
                b.OpenElement(29, "span");
                b.AddAttribute(30, "class", "calsalor-truncate");
                // An empty value is listed under the Bos text so it stays selectable.
                b.AddContent(31, v.Length == 0 ? _e.Bos : v);
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void TarihFiltresi(RenderTreeBuilder b, string key)
    {
        // Hızlı tarih aralığı bu kolona bağlıysa aralık araç çubuğundan seçilir; burada yalnız adı görünür.
        if (HızlıTarihAraligiEtkin(key))
        {
            b.OpenElement(0, "span");
            b.AddAttribute(1, "class", "calsalor-muted calsalor-small calsalor-truncate");
            b.AddContent(2, HızlıTarihAraligiEtiketi);
            b.CloseElement();
            return;
        }
        var (bas, bit) = DateRangeOf(key);
        // An empty summary means no range is set, which leaves the button unhighlighted and
        // showing the placeholder text.
        var ozet = CalsalorGridEngine.FormatDateRange(bas, bit);
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "calsalor-dd calsalor-datefilter");
        b.OpenElement(5, "button");
        b.AddAttribute(6, "type", "button");
        b.AddAttribute(7, "class", "calsalor-btn calsalor-btn--sm calsalor-w-100 " + (ozet.Length > 0 ? "calsalor-btn--primary" : ""));
        b.AddAttribute(8, "data-calsalor-pop");
        b.AddAttribute(9, "aria-expanded", _dateOpen == key ? "true" : "false");
        b.AddAttribute(10, "onclick", Tik(() => ToggleDateOpen(key)));
        b.AddContent(11, ozet.Length > 0 ? ozet : _e.TarihFiltre);
        b.AddMarkupContent(12, " ▾");
        b.CloseElement();
        if (_dateOpen == key)
        {
            b.OpenElement(13, "div");
            b.AddAttribute(14, "class", "calsalor-grid-pop calsalor-datefilter-pop " + (PopAlignLeft(key) ? "calsalor-pop-l" : ""));
            // Two passes render the start box, then the end box.
            foreach (var isFrom in new[] { true, false })
            {
                var h = DateInputRef(key, isFrom);
                b.OpenElement(15, "label");
                b.AddAttribute(16, "class", "calsalor-small");
                b.AddContent(17, isFrom ? _e.TarihBas : _e.TarihBit);
                b.OpenElement(18, "input");
                b.AddAttribute(19, "type", "text");
                b.AddAttribute(20, "class", "calsalor-input calsalor-input--sm calsalor-date-input");
                b.AddAttribute(21, "placeholder", "gg.aa.yyyy");
                b.AddAttribute(22, "value", DisplayOrEmpty(isFrom ? bas : bit));
                b.AddAttribute(23, "readonly");
                // Each box is read-only, and its element reference is stored in the holder that
                // DateInputRef returns for this key and side.
                b.AddElementReferenceCapture(24, r => h.Element = r);
                b.CloseElement();
                b.CloseElement();
            }
            b.OpenElement(25, "button");
            b.AddAttribute(26, "type", "button");
            b.AddAttribute(27, "class", "calsalor-btn calsalor-btn--sm");
            b.AddAttribute(28, "onclick", Tik(() => ClearDate(key)));
            b.AddContent(29, _e.TarihTemizle);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
    }
}
