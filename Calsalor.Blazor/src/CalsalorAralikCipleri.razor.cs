/*
 * Renders a row of time-range chips and, in the wide variant, a dropdown of further ranges plus a
 * custom-range panel. It reports each choice through ValueChanged and never assigns Value itself.
 * Chip and menu clicks go through SecAsync. The custom item only opens a panel: a JavaScript date
 * picker fills the draft bounds by calling OnRangePicked, and Apply reports the bounds first and
 * then Ozel. The picker is attached after the render that inserts the panel, and detached when the
 * panel closes or the component is disposed. With a storage key, each choice is written to
 * localStorage and read back once after the first render.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
namespace Calsalor.Blazor;

/// <summary>
/// <c>CalsalorAralikCipleri</c> — zaman ufku anahtarı:
/// Tüm Kayıtlar · Bugün · Bu Ay · Bu Hafta · Bu Yıl, geniş varyantında da
/// Dün · Geçen Hafta · Geçen Ay · Bu Çeyrek · Geçen Çeyrek · Geçen Yıl ·
/// Son 30 Gün ve gerçek aralık için “Özel…”.
/// Seçim tek <c>Value</c>'dur; <see cref="CalsalorAralik"/> ve <see cref="CalsalorTarihAraligi"/> ile çizilir.
///
/// <para>
/// <c>StorageKey</c> verilirse seçim <c>localStorage</c>'ta <c>calsalor-aralik:{StorageKey}</c> altında
/// hatırlanır: sabit ad (<c>"BuHafta"</c>) ya da “Özel…” aralığının metni.
/// </para>
///
/// <para>“Özel…” açılınca o anki aralık taslağa düşer, <b>Uygula</b> aralığı ve değeri birlikte
/// bildirir, <b>Esc/Vazgeç</b> değere dokunmaz. <c>calsalorDate</c> girişe eleman referansıyla bağlanır.
/// </para>
/// </summary>
public class CalsalorAralikCipleri : ComponentBase, IAsyncDisposable
{
    /// <summary>Ana düğmelerdeki aralıklar.</summary>
    private static readonly CalsalorAralik[] Turler =
    [
        CalsalorAralik.Bugun, CalsalorAralik.BuHafta, CalsalorAralik.BuAy, CalsalorAralik.BuYil, CalsalorAralik.Tumu
    ];

    /// <summary>
    /// Geniş varyantta “Diğer ▾” menüsündeki aralıklar.
    /// </summary>
    private static readonly CalsalorAralik[] GenisTurler =
    [
        CalsalorAralik.Dun, CalsalorAralik.GecenHafta, CalsalorAralik.GecenAy,
        CalsalorAralik.BuCeyrek, CalsalorAralik.GecenCeyrek, CalsalorAralik.GecenYil, CalsalorAralik.Son30Gun
    ];

    /// <summary>
    /// Only read here, never assigned: a new selection appears on screen only after the parent
    /// feeds the value from ValueChanged back in.
    /// </summary>
    [Parameter] public CalsalorAralik Value { get; set; } = CalsalorAralik.BuAy;
    [Parameter] public EventCallback<CalsalorAralik> ValueChanged { get; set; }

    /// <summary>Verilirse seçim <c>localStorage</c>'ta hatırlanır.</summary>
    [Parameter] public string? StorageKey { get; set; }

    /// <summary>
    /// Applies to the chip buttons and the dropdown toggle only; the menu items and custom-panel
    /// buttons never get the attribute, but the menu can be opened only through the toggle.
    /// </summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>Buton etiketleri — verilmezse <see cref="CalsalorAralikEtiketleri.Varsayilan"/>.</summary>
    [Parameter] public CalsalorAralikEtiketleri? Etiketler { get; set; }

    /// <summary>
    /// Geniş varyant: “Diğer ▾” menüsü ve “Özel…” aralığı.
    /// </summary>
    [Parameter] public bool Genis { get; set; }

    /// <summary>Gerçek aralığın başı — “Özel…”'in açılış taslağı.</summary>
    [Parameter] public DateOnly? OzelBas { get; set; }
    [Parameter] public EventCallback<DateOnly?> OzelBasChanged { get; set; }

    /// <summary><inheritdoc cref="OzelBas"/> — sonu</summary>
    [Parameter] public DateOnly? OzelBit { get; set; }
    [Parameter] public EventCallback<DateOnly?> OzelBitChanged { get; set; }

    /// <summary>Seçili aralığın özetini gösterir.</summary>
    [Parameter] public bool ShowSummary { get; set; } = true;

    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Falls back to the default label set on every access, so a null Etiketler parameter never
    /// reaches the markup.
    /// </summary>
    private CalsalorAralikEtiketleri E => Etiketler ?? CalsalorAralikEtiketleri.Varsayilan;

    /// <summary>
    /// Set once the stored choice has been looked up, so localStorage is read at most once per
    /// component instance.
    /// </summary>
    private bool _okundu;

    /// <summary>“Diğer ▾” menüsünün açık olup olmadığı.</summary>
    private bool _menuAcik;

    /// <summary>“Özel…” panelinin açık olduğu an.</summary>
    private bool _ozelAcik;
    /// <summary>
    /// True from the attachRange request until detach; it is set before the awaited call so that a
    /// render during the await does not attach the picker a second time.
    /// </summary>
    private bool _ozelBagli;
    /// <summary>
    /// Filled by the reference capture on the custom input and handed to the picker's attach and
    /// detach calls.
    /// </summary>
    private ElementReference _ozelEl;
    /// <summary>
    /// Created lazily on the first attach and reused for later openings, so the picker keeps
    /// calling back into this instance; released in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<CalsalorAralikCipleri>? _ref;

    /// <summary><c>localStorage</c> anahtarı.</summary>
    private string Anahtar => "calsalor-aralik:" + StorageKey;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "calsalor-aralik");
        // Escape pressed on any inner button or on the custom input bubbles up to this handler,
        // which closes the menu and the panel.
        b.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, TusAsync));

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "btn-group btn-group-sm");
        b.AddAttribute(5, "role", "group");
        b.AddAttribute(6, "aria-label", E.Grup);

        foreach (var t in Turler)
        {
            var secili = t == Value;
            b.OpenElement(7, "button");
            b.AddAttribute(8, "type", "button");
            b.AddAttribute(9, "class", "btn " + (secili ? "btn-primary" : "btn-outline-secondary"));
            b.AddAttribute(10, "aria-pressed", secili ? "true" : "false");
            b.AddAttribute(11, "data-calsalor-aralik", t.ToString());
            b.AddAttribute(12, "disabled", Disabled);
            b.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SecAsync(t)));
            b.AddContent(14, E.Etiket(t));
            b.CloseElement();
        }

        if (Genis)
        {
            // True when Value is one of the wide ranges; the toggle then looks pressed and shows
            // that range's label instead of the generic "other" text.
            var genisSecili = CalsalorTarihAraligi.GenisMi(Value);
            b.OpenElement(15, "button");
            b.AddAttribute(16, "type", "button");
            b.AddAttribute(17, "class", "btn " + (genisSecili ? "btn-primary" : "btn-outline-secondary") + " dropdown-toggle");
            b.AddAttribute(18, "aria-haspopup", "menu");
            b.AddAttribute(19, "aria-expanded", _menuAcik ? "true" : "false");
            b.AddAttribute(20, "aria-pressed", genisSecili ? "true" : "false");
            b.AddAttribute(21, "data-calsalor-aralik-diger");
            b.AddAttribute(22, "disabled", Disabled);
            b.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MenuDegistir));
            b.AddContent(24, genisSecili ? E.Etiket(Value) : E.Diger);
            b.CloseElement();
        }

        b.CloseElement();
        // The menu is rendered as a sibling of the button group, not inside it, and only while the
        // toggle has it open.
        if (Genis && _menuAcik) {
            b.OpenElement(25, "div"); b.AddAttribute(26, "class", "calsalor-aralik-menu dropdown-menu show");
            b.AddAttribute(27, "role", "menu"); b.AddAttribute(28, "aria-label", E.Diger);

            foreach (var t in GenisTurler) {
                b.OpenElement(29, "button");
                b.AddAttribute(30, "type", "button");
                b.AddAttribute(31, "role", "menuitemradio");
                b.AddAttribute(32, "aria-checked", t == Value ? "true" : "false");
                b.AddAttribute(33, "class", "dropdown-item " + (t == Value ? "active" : ""));
                b.AddAttribute(34, "data-calsalor-aralik", t.ToString());
                b.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MenudenSecAsync(t)));
                b.AddContent(36, E.Etiket(t)); b.CloseElement();
            }

            b.AddMarkupContent(37, "<div class=\"dropdown-divider\"></div>\n            ");
            // “Özel…” yalnız paneli açar; değeri Uygula değiştirir.
            b.OpenElement(38, "button");
            b.AddAttribute(39, "type", "button");
            b.AddAttribute(40, "role", "menuitem");
            // Shown as active whenever Ozel is the current value, even though clicking this item
            // only opens the panel.
            b.AddAttribute(41, "class", "dropdown-item " + (Value == CalsalorAralik.Ozel ? "active" : ""));
            b.AddAttribute(42, "data-calsalor-aralik", "Ozel");
            b.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OzelAc));
            b.AddMarkupContent(44, "<i class=\"bi bi-calendar-range me-1\" aria-hidden=\"true\"></i>");
            b.AddContent(45, E.Ozel);
            b.AddMarkupContent(46, "…\n            ");
            b.CloseElement();

            b.CloseElement();
        }

        if (Genis && _ozelAcik)
        {
            b.OpenElement(47, "div");
            b.AddAttribute(48, "class", "calsalor-aralik-ozel");
            b.AddAttribute(49, "role", "group");
            b.AddAttribute(50, "aria-label", E.Ozel);
            b.OpenElement(51, "input");
            b.AddAttribute(52, "type", "text");
            b.AddAttribute(53, "class", "form-control form-control-sm calsalor-date-input");
            b.AddAttribute(54, "data-calsalor-aralik-ozel");
            // Readonly, so dates enter only through the JavaScript picker, which reports them to
            // OnRangePicked.
            b.AddAttribute(55, "placeholder", "gg.aa.yyyy – gg.aa.yyyy");
            b.AddAttribute(56, "title", E.OzelIpucu);
            b.AddAttribute(57, "aria-label", E.OzelIpucu);
            b.AddAttribute(58, "readonly");
            b.AddElementReferenceCapture(59, __value => _ozelEl = __value);
            b.CloseElement();

            b.AddMarkupContent(60, "\n            ");
            b.OpenElement(61, "button");
            b.AddAttribute(62, "type", "button");
            b.AddAttribute(63, "class", "btn btn-sm btn-primary");
            b.AddAttribute(64, "data-calsalor-aralik-uygula");
            // Re-evaluated on every render, so Apply stays disabled while OzelGecerli rejects the
            // draft; OzelUygulaAsync checks the draft again.
            b.AddAttribute(65, "disabled", !CalsalorTarihAraligi.OzelGecerli(_taslakBas, _taslakBit));
            b.AddAttribute(66, "title", E.OzelIpucu);
            b.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OzelUygulaAsync));
            b.AddContent(68, E.Uygula);
            b.CloseElement();

            b.AddMarkupContent(69, "\n            ");
            b.OpenElement(70, "button");
            b.AddAttribute(71, "type", "button");
            b.AddAttribute(72, "class", "btn btn-sm btn-outline-secondary");
            b.AddAttribute(73, "aria-label", "Esc");
            b.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OzelKapatAsync));   // vazgeç değere dokunmaz
            b.AddMarkupContent(75, "<i class=\"bi bi-x-lg\" aria-hidden=\"true\"></i>");
            b.CloseElement();

            b.CloseElement();
        }

        if (ShowSummary)
        {
            b.OpenElement(76, "span");
            b.AddAttribute(77, "class", "calsalor-aralik-ozet");
            b.AddAttribute(78, "title", E.Grup);
            b.AddMarkupContent(79, "<i class=\"bi bi-calendar3\"></i>");
            // Ozet receives the current local time and the custom bounds; when it returns null,
            // the all-records label is shown instead.
            b.AddContent(80, CalsalorTarihAraligi.Ozet(Value, DateTime.Now, OzelBas, OzelBit) ?? E.TumKayitlar);
            b.CloseElement();
        }

        b.CloseElement();
    }

    /// <summary>
    /// Runs two independent steps after each render: it attaches the picker when the panel has just
    /// appeared, and on the first render only it restores the stored choice.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // “Özel…” açıkken takvim girişi render sonrasında bağlanır: eleman DOM'a ancak o zaman girer.
        if (_ozelAcik && !_ozelBagli)
        {
            _ozelBagli = true;
            _ref ??= DotNetObjectReference.Create(this);
            try
            {
                // Bounds are sent as yyyy-MM-dd text, or null when missing. A script,
                // disconnection or cancellation failure is swallowed while _ozelBagli stays true,
                // so no second attach happens while the panel remains open.
                await JS.InvokeVoidAsync("calsalorDate.attachRange", _ozelEl, _ref, Iso(_taslakBas), Iso(_taslakBit));
            }
            catch (Exception e) when (e is JSException or InvalidOperationException or TaskCanceledException)
            {
            }
        }

        // Restoring needs JavaScript, which is usable only after rendering, and is skipped
        // entirely when there is no storage key.
        if (!firstRender || _okundu || string.IsNullOrWhiteSpace(StorageKey)) return;
        _okundu = true;

        string? kayitli = null;
        try
        {
            kayitli = await JS.InvokeAsync<string?>("localStorage.getItem", Anahtar);
        }
        catch (Exception e) when (e is JSException or InvalidOperationException or TaskCanceledException)
        {
        }

        // A missing key, a failed read or a blank entry leaves the current value as it is.
        if (string.IsNullOrWhiteSpace(kayitli)) return;

        // Kayıtlı gerçek aralık yalnız geniş varyantta geri getirilir.
        var acik = CalsalorTarihAraligi.OzelCoz(kayitli);
        // Stored text that OzelCoz parses into two bounds is treated as a custom range before any
        // attempt to read it as a range name.
        if (acik is (var acBas, var acBit))
        {
            // In the narrow variant a stored custom range is dropped; the code does not fall
            // through to name parsing.
            if (!Genis) return;
            await UcBildirAsync(acBas, acBit);
            // Both branches raise ValueChanged, even when Value is already Ozel, so the parent is
            // told about the restored bounds in either case.
            if (Value != CalsalorAralik.Ozel) await ValueChanged.InvokeAsync(CalsalorAralik.Ozel);
            else await ValueChanged.InvokeAsync(Value);
            return;
        }

        var t = CalsalorTarihAraligi.Parse(kayitli);
        // A bare Ozel name carries no bounds, and wide ranges have no button in the narrow
        // variant, so both are ignored.
        if (t == CalsalorAralik.Ozel || (!Genis && CalsalorTarihAraligi.GenisMi(t))) return;

        // Unlike the custom-range branch, a stored name equal to Value raises no callback; the
        // stored entry is not rewritten here.
        if (t != Value)
        {
            await ValueChanged.InvokeAsync(t);
        }
    }

    /// <summary>
    /// Shared by chips and menu items. It closes the menu and any open custom panel even when the
    /// same range is clicked again, then stores and reports only an actual change.
    /// </summary>
    private async Task SecAsync(CalsalorAralik t)
    {
        _menuAcik = false;
        // Başka bir aralık seçilirse açık “Özel…” paneli kapanır.
        await OzelKapatAsync();

        if (t == Value) return;
        // Stored as the enum name, the same form later passed to CalsalorTarihAraligi.Parse when
        // the choice is restored.
        await HatirlaAsync(t.ToString());
        await ValueChanged.InvokeAsync(t);
    }

    private Task MenudenSecAsync(CalsalorAralik t) => SecAsync(t);

    private void MenuDegistir()
    {
        // Only flips the flag; the re-render that follows the click shows or removes the menu.
        _menuAcik = !_menuAcik;
    }

    // ── “Özel…” ────────────────────────────────────────

    /// <summary>“Özel…” taslağı; açılışta o anki aralığın uçları.</summary>
    private DateOnly? _taslakBas, _taslakBit;

    /// <summary>
    /// Seeds the draft from the current custom bounds and opens the panel; the picker is attached
    /// afterwards in OnAfterRenderAsync, once the input exists in the DOM.
    /// </summary>
    private void OzelAc()
    {
        _menuAcik = false;
        _taslakBas = OzelBas;
        _taslakBit = OzelBit;
        _ozelAcik = true;
    }

    /// <summary>
    /// Does nothing when the panel is already closed, which lets SecAsync and TusAsync call it
    /// unconditionally; the draft values are kept.
    /// </summary>
    private async Task OzelKapatAsync()
    {
        if (!_ozelAcik) return;
        _ozelAcik = false;      // önce state indirilir — bağı çözmek render yarışına yol açmasın
        if (_ozelBagli)
        {
            _ozelBagli = false;
            try { await JS.InvokeVoidAsync("calsalorDate.detach", _ozelEl); }
            catch (Exception e) when (e is JSException or InvalidOperationException or TaskCanceledException) { }
        }
    }

    /// <summary>
    /// Called from the picker script. Each bound is parsed on its own, so a missing or malformed
    /// one becomes null and Apply stays disabled if OzelGecerli rejects the pair.
    /// </summary>
    [JSInvokable]
    public Task OnRangePicked(string? basIso, string? bitIso)
    {
        _taslakBas = Gun(basIso);
        _taslakBit = Gun(bitIso);

        // This call comes from JavaScript rather than a Blazor UI event, so the re-render that
        // refreshes the Apply button has to be requested explicitly.
        StateHasChanged();
        return Task.CompletedTask;
    }

    private async Task OzelUygulaAsync()
    {
        // Repeats the render-time check, so a click that arrives with an invalid draft changes
        // nothing.
        if (!CalsalorTarihAraligi.OzelGecerli(_taslakBas, _taslakBit)) return;

        var bas = _taslakBas!.Value;
        var bit = _taslakBit!.Value;

        await OzelKapatAsync();
        await HatirlaAsync(CalsalorTarihAraligi.OzelMetni(bas, bit));
        // A parent that reacts to Ozel therefore already holds the new bounds.
        await UcBildirAsync(bas, bit);      // uçlar değerden önce bildirilir
        await ValueChanged.InvokeAsync(CalsalorAralik.Ozel);
    }

    /// <summary>Özel aralığın uçlarını kendine yazar ve bildirir.</summary>
    private async Task UcBildirAsync(DateOnly bas, DateOnly bit)
    {
        // Written locally as well, so the summary and the next panel draft use the new bounds even
        // before the parent passes them back.
        OzelBas = bas;
        OzelBit = bit;
        await OzelBasChanged.InvokeAsync(bas);
        await OzelBitChanged.InvokeAsync(bit);
    }

    /// <summary>Esc: menüyü ve “Özel…” panelini kapatır; değere dokunmaz.</summary>
    private async Task TusAsync(KeyboardEventArgs e)
    {
        if (e.Key != "Escape") return;
        _menuAcik = false;
        await OzelKapatAsync();
    }

    private async Task HatirlaAsync(string deger)
    {
        // Without a storage key nothing is written. Script failures are ignored so that the
        // selection still goes ahead.
        if (string.IsNullOrWhiteSpace(StorageKey)) return;
        try { await JS.InvokeVoidAsync("localStorage.setItem", Anahtar, deger); }
        catch (Exception e) when (e is JSException or InvalidOperationException or TaskCanceledException) { }
    }

    /// <summary>calsalorDate'e giden ISO gün metni.</summary>
    private static string? Iso(DateOnly? d) => d?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>“yyyy-MM-dd” → gün; geçersizse <c>null</c>.</summary>
    private static DateOnly? Gun(string? iso) =>
        DateOnly.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var g)
            ? g
            : null;

    /// <summary>
    /// Detaches the picker only if it is still bound, ignores any exception from that call, and
    /// then releases the callback reference.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_ozelBagli)
        {
            try { await JS.InvokeVoidAsync("calsalorDate.detach", _ozelEl); }
            catch { }
        }
        _ref?.Dispose();
    }
}
