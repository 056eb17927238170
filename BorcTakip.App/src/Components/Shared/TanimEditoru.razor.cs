/*
 * Edits one closing definition (KapamaTanimi) inside a modal whose body is built by hand with
 * RenderTreeBuilder as four tab panels: general, filter, trigger and apply. When Open turns true,
 * OnParametersSetAsync takes the incoming Tanim as the working copy _t and awaits KesifAsync,
 * which loads recipient groups and, if the Logo SQL settings report ready, the firm list. Every
 * edit builds a new record with `with` and passes it to Ayarla, which swaps _t and clears the last
 * save errors. KaydetAsync hands _t to TanimDeposu. If no errors come back it raises OnKaydedildi
 * and closes through KapatAsync; otherwise the modal stays open and lists the errors.
 */
using BorcTakip.App.Resources;
using BorcTakip.Core.Calisma;
using BorcTakip.Core.Logo;
using BorcTakip.Core.Tanimlar;
using Erp.Ajan.Ayarlar;
using Erp.Ajan.Blazor;
using Erp.Ajan.Eposta;
using Erp.Ajan.Zamanlama;
using Calsalor.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Firma = BorcTakip.Core.Logo.LogoKesif.Firma;

namespace BorcTakip.App.Components.Shared;

/// <summary>
/// Tanım editörü — bir kapama tanımının tüm alanları.
/// </summary>
public class TanimEditoru : ComponentBase
{
    /// <summary>
    /// Tab codes paired with Bootstrap icon classes, in button order. Each code is stored in
    /// _sekme, written to the data-sekme attribute and used to build the label key
    /// "Tanim.Sekme.{kod}". The panels themselves are rendered separately in Govde, in a fixed
    /// order.
    /// </summary>
    private static readonly (string Kod, string Simge)[] Sekmeler =
    [
        ("genel",    "bi-info-circle"),
        ("suzgec",   "bi-funnel"),
        ("tetik",    "bi-lightning-charge"),
        ("uygulama", "bi-send-check"),
    ];

    /// <summary>
    /// Confirmation dialog supplied by an ancestor. When no ancestor provides it, OnayVerAsync
    /// returns at once and live approval cannot be granted.
    /// </summary>
    [CascadingParameter] private CalsalorConfirm? Onay { get; set; }

    /// <summary>
    /// Two-way bound with OpenChanged. A change to true triggers the one-time load in
    /// OnParametersSetAsync, and a change to false re-arms that load for the next opening.
    /// </summary>
    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }
    /// <summary>
    /// Starting value, read only at the moment the modal opens. Null means a blank new
    /// KapamaTanimi. Edits never change this instance, because each one produces a new record.
    /// </summary>
    [Parameter] public KapamaTanimi? Tanim { get; set; }
    /// <summary>
    /// Copied into _yeni when the modal opens. It picks the localized "new" title instead of the
    /// definition's name.
    /// </summary>
    [Parameter] public bool Yeni { get; set; }

    /// <summary>Salt-okur: butonlar pasif, "Kapat" kalır.</summary>
    [Parameter] public bool SaltOkur { get; set; }
    /// <summary>
    /// Only admins see the buttons that grant or remove live-write approval. Other users see a lock
    /// hint instead.
    /// </summary>
    [Parameter] public bool Admin { get; set; }
    /// <summary>
    /// Recorded as the approver in OnayVerAsync and passed to TanimDeposu.KaydetAsync as the saving
    /// user.
    /// </summary>
    [Parameter] public string? Kullanici { get; set; }
    /// <summary>
    /// Raised only after a save returns an empty error list, and before the modal closes.
    /// </summary>
    [Parameter] public EventCallback OnKaydedildi { get; set; }

    [Inject] private TanimDeposu Depo { get; set; } = default!;
    [Inject] private AjanAyarlari Ayarlar { get; set; } = default!;
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
    [Inject] private IKapamaOrtami Ortam { get; set; } = default!;

    /// <summary>
    /// Working copy shown by every panel. It is only ever replaced through Ayarla, never changed in
    /// place.
    /// </summary>
    private KapamaTanimi _t = new();
    /// <summary>
    /// Snapshot of Yeni taken at open, so the title stays stable even if the parameter changes
    /// while the modal is open.
    /// </summary>
    private bool _yeni;
    /// <summary>
    /// True while KaydetAsync runs. It disables the save button and swaps its icon for a spinner.
    /// </summary>
    private bool _mesgul;
    /// <summary>
    /// Code of the visible tab. It is reset to "genel" on every opening.
    /// </summary>
    private string _sekme = "genel";
    /// <summary>
    /// Messages from the last save attempt, whether validation errors or an exception message.
    /// Ayarla clears them on every edit, and each opening clears them too.
    /// </summary>
    private IReadOnlyList<string> _hatalar = [];

    /// <summary>
    /// Set from the Logo settings in KesifAsync. If that call throws, the field keeps its previous
    /// value. While it is false, GenelSekmesi shows the missing-Logo warning, which takes
    /// precedence over any discovery error.
    /// </summary>
    private bool _sqlHazir;
    /// <summary>
    /// The flag is set before KesifAsync is awaited, so a parameter update that arrives during the
    /// await does not start a second load.
    /// </summary>
    private bool _yuklendi; // OnParametersSetAsync her parametre değişiminde çalışır → modal iki kez açılırdı
    /// <summary>
    /// Loaded only when SQL is ready. The list persists across openings until a later successful
    /// load replaces it.
    /// </summary>
    private IReadOnlyList<Firma> _firmalar = [];
    /// <summary>
    /// Recipient groups offered as checkboxes on the apply tab. When the list is empty, the tab
    /// shows a link to the e-mail settings instead.
    /// </summary>
    private IReadOnlyList<AliciGrubu> _gruplar = [];
    /// <summary>
    /// Message of the last failure in KesifAsync. It is cleared at the start of each run.
    /// </summary>
    private string? _kesifHata;

    /// <summary>
    /// Loaded firm whose number equals _t.Firma. It is null when Firma is 0 or not in the list, and
    /// that null locks the period select.
    /// </summary>
    private Firma? SeciliFirma => _firmalar.FirstOrDefault(f => f.No == _t.Firma);

    /// <summary>
    /// Runs on every parameter update. It loads only on the transition to open, so later parameter
    /// changes while the modal is open do not overwrite the user's edits.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (Open && !_yuklendi)
        {
            _yuklendi = true;
            // Reuses the caller's instance directly. This is fine because edits always create new
            // records through `with`.
            _t = Tanim ?? new KapamaTanimi();
            _yeni = Yeni;
            _sekme = "genel";
            _hatalar = [];
            // Awaited here because KesifAsync may set a default firm on _t, and the first render
            // after opening should already show it.
            await KesifAsync();
        }
        else if (!Open)
        {
            _yuklendi = false;
        }
    }

    /// <summary>
    /// Fills _gruplar first, then asks the environment for Logo settings and loads firms only if
    /// SQL is ready. Any exception is caught and kept as _kesifHata, so a failed discovery still
    /// lets the editor open.
    /// </summary>
    private async Task KesifAsync()
    {
        _kesifHata = null;
        try
        {
            // Groups are read before the Logo calls, so a Logo failure still leaves the e-mail
            // groups available.
            _gruplar = await AliciGrubu.OkuAsync(Ayarlar);

            var ayar = await Ortam.LogoAsync(CancellationToken.None);
            _sqlHazir = ayar.SqlHazir;
            if (_sqlHazir)
            {
                _firmalar = await Ortam.FirmalarAsync(ayar, CancellationToken.None);
                // Picks the first firm only for a definition without a firm (Firma 0), and never
                // in read-only mode, so a read-only view does not display a value that differs
                // from the stored one.
                if (_t.Firma == 0 && _firmalar.Count > 0 && !SaltOkur)
                    FirmaUygula(_firmalar[0]);
            }
        }
        catch (Exception ex)
        {
            // Shown in the general tab, but only when _sqlHazir is true.
            _kesifHata = ex.Message;
        }
    }

    /// <summary>
    /// Single write path for the working copy. Clearing _hatalar means error messages from a save
    /// vanish as soon as the user changes anything.
    /// </summary>
    private void Ayarla(KapamaTanimi t)
    {
        _t = t;
        _hatalar = [];
    }

    /// <summary>
    /// Parses the select's value and applies the firm only if it parses and matches a loaded firm.
    /// The placeholder "0" and a stale number missing from the list are ignored, which leaves _t
    /// unchanged.
    /// </summary>
    private void FirmaSecildi(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out var no)
            && _firmalar.FirstOrDefault(f => f.No == no) is { } f)
            FirmaUygula(f);
    }

    /// <summary>
    /// Chooses the period that LogoKesif.TarihIcin returns for the date one month before today,
    /// falling back to period 1 when it returns null. For example, on 15 March the lookup date is
    /// 15 February. The firm number and period go to FirmaDegistir, and the result replaces _t.
    /// </summary>
    private void FirmaUygula(Firma f)
        => Ayarla(_t.FirmaDegistir(f.No, LogoKesif.TarihIcin(f, DateOnly.FromDateTime(DateTime.Today).AddMonths(-1))?.No ?? 1));

    /// <summary>
    /// Asks for confirmation with the firm number padded to three digits (7 becomes "007") in the
    /// danger style. Only on a yes does it stamp the approval with the current firm, the user and
    /// the current time. Cancelling, or having no confirmation provider, leaves _t untouched.
    /// </summary>
    private async Task OnayVerAsync()
    {
        if (Onay is null) return;
        if (!await Onay.AskAsync(
                string.Format(L["Tanim.CanliOnay.Soru"].Value, _t.Firma.ToString("000")),
                L["Tanim.CanliOnay"].Value, L["Tanim.CanliOnay.Ver"].Value,
                L["Ortak.Vazgec"].Value, danger: true))
            return;

        // The approval records the firm number as it is at this moment, next to who approved it
        // and when.
        Ayarla(_t with
        {
            CanliOnayFirma = _t.Firma,
            CanliOnayVeren = Kullanici,
            CanliOnayZamani = DateTimeOffset.Now,
        });
    }

    /// <summary>
    /// Clears all three approval fields together, so none of them is left behind from an earlier
    /// approval.
    /// </summary>
    private void OnayKaldir()
        => Ayarla(_t with { CanliOnayFirma = null, CanliOnayVeren = null, CanliOnayZamani = null });

    /// <summary>
    /// Rebuilds the special-code map with one slot replaced. Text that parses to nothing removes
    /// the slot entirely. For example, "A; B, A" stores ["A","B"] for that slot, and "" deletes the
    /// key.
    /// </summary>
    private void OzelKodAyarla(int no, string metin)
    {
        // Copies into a new dictionary so the map held by the current record is not modified. The
        // edited map goes only into the new record.
        var sozluk = _t.OzelKodlar.ToDictionary(k => k.Key, k => k.Value);
        var deger = Ayir(metin);
        if (deger.Count == 0) sozluk.Remove(no);
        else sozluk[no] = deger;
        Ayarla(_t with { OzelKodlar = sozluk });
    }

    /// <summary>
    /// Removes every copy of the code, then appends it when checked, so the list never holds
    /// duplicates. A re-checked group moves to the end.
    /// </summary>
    private void GrupAyarla(string kod, bool secili)
    {
        var liste = _t.EpostaGruplari.Where(x => x != kod).ToList();
        if (secili) liste.Add(kod);
        Ayarla(_t with { EpostaGruplari = liste });
    }

    /// <summary>
    /// Saves through the repository. An empty result means the save succeeded. A non-empty result,
    /// or an exception, is shown in the error box and the modal stays open.
    /// </summary>
    private async Task KaydetAsync()
    {
        _mesgul = true;
        try
        {
            // The repository returns a list of error messages, and an empty list means the
            // definition was saved.
            _hatalar = await Depo.KaydetAsync(_t, Kullanici);
            if (_hatalar.Count > 0) return; // modal açık kalır, girdiler elde
            // The parent is notified before the modal closes, so it can refresh while the close is
            // still pending.
            await OnKaydedildi.InvokeAsync();
            await KapatAsync();
        }
        catch (Exception ex)
        {
            // An exception is shown in the same box as validation errors, as a single message.
            _hatalar = [ex.Message];
        }
        finally
        {
            // Runs on the early return for validation errors too, so the save button is always
            // re-enabled.
            _mesgul = false;
        }
    }

    /// <summary>
    /// Sets the local Open so this component's next render passes false to the modal, then tells
    /// the parent through OpenChanged. When the parent passes Open false back, _yuklendi is reset.
    /// </summary>
    private async Task KapatAsync()
    {
        Open = false;
        await OpenChanged.InvokeAsync(false);
    }

    // ─── Görünüm ─────

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Everything sits in a CalsalorModal, with Body and Footer passed as RenderFragments that
        // point at Govde and Alt. Sequence numbers are fixed literals that are unique across the
        // whole component. Govde and its tab builders use 9–529, so Footer takes 530 and Alt
        // continues from 531.
        b.OpenComponent<CalsalorModal>(0);
        b.AddComponentParameter(1, "Open", Open);
        // A new definition shows the localized "new" title. Otherwise the title is the current
        // name, which updates after the name input's change event.
        b.AddComponentParameter(2, "Title", _yeni ? L["Tanim.Yeni"].Value : _t.Ad);
        // Size is capped both in pixels and as a share of the viewport, whichever is smaller.
        b.AddComponentParameter(3, "Width", "min(960px,95vw)");
        b.AddComponentParameter(4, "Height", "min(760px,92vh)");
        b.AddComponentParameter(5, "OnClose", EventCallback.Factory.Create(this, KapatAsync));
        b.AddComponentParameter(6, "L_Close", L["Ortak.Kapat"].Value);
        b.AddComponentParameter(7, "Icon", "bi-sliders");
        b.AddComponentParameter(8, "Body", new RenderFragment(Govde));
        b.AddComponentParameter(530, "Footer", new RenderFragment(Alt));
        b.CloseComponent();
    }

    /// <summary>
    /// Every panel is always rendered, and inactive ones only get the bt-tab--off class. Switching
    /// tabs therefore keeps the DOM and any unsaved input of the other panels.
    /// </summary>
    private string SekmeSinifi(string kod) => "bt-tab " + (_sekme == kod ? "" : "bt-tab--off");

    /// <summary>
    /// Renders the tab buttons, then all four panels inside one fieldset, then the save errors
    /// below them, so errors are visible whatever tab is active.
    /// </summary>
    private void Govde(RenderTreeBuilder b)
    {
        b.OpenElement(9, "ul");
        b.AddAttribute(10, "class", "nav nav-tabs mb-3");
        b.AddAttribute(11, "role", "tablist");
        foreach (var (kod, simge) in Sekmeler)
        {
            b.OpenElement(12, "li");
            b.AddAttribute(13, "class", "nav-item");
            b.AddAttribute(14, "role", "presentation");
            b.OpenElement(15, "button");
            b.AddAttribute(16, "class", "nav-link " + (_sekme == kod ? "active" : ""));
            b.AddAttribute(17, "role", "tab");
            b.AddAttribute(18, "aria-selected", _sekme == kod ? "true" : "false");
            // Each lambda captures this iteration's kod, so each button selects its own tab. The
            // click only sets _sekme, and the event triggers a re-render.
            b.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sekme = kod));
            b.AddAttribute(20, "data-sekme", kod);
            b.OpenElement(21, "i");
            b.AddAttribute(22, "class", "bi " + simge + " me-1");
            b.CloseElement();
            b.AddContent(23, L["Tanim.Sekme." + kod].Value);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        // A disabled fieldset disables the native form controls inside it, which makes the whole
        // form read-only in SaltOkur mode with a single attribute.
        b.OpenElement(25, "fieldset");
        b.AddAttribute(26, "disabled", SaltOkur);
        b.AddAttribute(27, "class", "border-0 p-0 m-0 min-w-0");
        b.OpenElement(28, "div");
        b.AddAttribute(29, "class", "bt-tabstack");
        GenelSekmesi(b);
        SuzgecSekmesi(b);
        TetikSekmesi(b);
        UygulamaSekmesi(b);
        b.CloseElement();
        b.CloseElement();

        // The list appears only after a save attempt produced messages, and the next edit through
        // Ayarla hides it again.
        if (_hatalar.Count > 0)
        {
            b.OpenElement(522, "div");
            b.AddAttribute(523, "class", "alert alert-danger py-2 small mt-3 mb-0");
            b.AddAttribute(524, "role", "alert");
            b.AddAttribute(525, "data-testid", "tanim-hatalar");
            b.OpenElement(526, "ul");
            b.AddAttribute(527, "class", "mb-0 ps-3");
            foreach (var hata in _hatalar)
            {
                b.OpenElement(528, "li");
                b.AddContent(529, hata);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }
    }

    /// <summary>
    /// General tab: name, active switch, description, Logo warnings, firm and period selects, and
    /// the live-write approval card. Every input writes back through Ayarla.
    /// </summary>
    private void GenelSekmesi(RenderTreeBuilder b)
    {
        b.OpenElement(30, "div");
        b.AddAttribute(31, "class", SekmeSinifi("genel"));
        b.OpenElement(32, "div");
        b.AddAttribute(33, "class", "row g-3");

        b.OpenElement(34, "div");
        b.AddAttribute(35, "class", "col-md-8");
        b.OpenElement(36, "label");
        b.AddAttribute(37, "class", "form-label");
        b.AddAttribute(38, "for", "t-ad");
        b.AddContent(39, L["Tanim.Ad"].Value);
        b.CloseElement();
        b.OpenElement(41, "input");
        b.AddAttribute(42, "class", "form-control");
        b.AddAttribute(43, "id", "t-ad");
        b.AddAttribute(44, "maxlength", "200");
        b.AddAttribute(45, "value", _t.Ad);
        // Uses onchange rather than oninput, so the value is taken when the field loses focus. A
        // null value is stored as an empty string.
        b.AddAttribute(46, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Ayarla(_t with { Ad = e.Value?.ToString() ?? string.Empty })));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(48, "div");
        b.AddAttribute(49, "class", "col-md-4 d-flex align-items-end");
        b.OpenElement(50, "div");
        b.AddAttribute(51, "class", "form-check form-switch mb-2");
        b.OpenElement(52, "input");
        b.AddAttribute(53, "class", "form-check-input");
        b.AddAttribute(54, "type", "checkbox");
        b.AddAttribute(55, "role", "switch");
        b.AddAttribute(56, "id", "t-aktif");
        b.AddAttribute(57, "checked", _t.Aktif);
        // For a checkbox, the change event carries a bool, which is why the cast is used here.
        b.AddAttribute(58, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Ayarla(_t with { Aktif = (bool)e.Value! })));
        b.CloseElement();
        b.OpenElement(60, "label");
        b.AddAttribute(61, "class", "form-check-label");
        b.AddAttribute(62, "for", "t-aktif");
        b.AddContent(63, L["Tanim.Aktif"].Value);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(65, "div");
        b.AddAttribute(66, "class", "col-12");
        b.OpenElement(67, "label");
        b.AddAttribute(68, "class", "form-label");
        b.AddAttribute(69, "for", "t-aciklama");
        b.AddContent(70, L["Tanim.Aciklama"].Value);
        b.CloseElement();
        b.OpenElement(72, "textarea");
        b.AddAttribute(73, "class", "form-control");
        b.AddAttribute(74, "id", "t-aciklama");
        b.AddAttribute(75, "rows", "2");
        b.AddAttribute(76, "maxlength", "1000");
        b.AddAttribute(77, "value", _t.Aciklama);
        b.AddAttribute(78, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Ayarla(_t with { Aciklama = e.Value?.ToString() ?? string.Empty })));
        b.CloseElement();
        b.CloseElement();

        // A missing Logo SQL setup takes precedence, so a discovery error is shown only when SQL
        // is ready.
        if (!_sqlHazir)
        {
            b.OpenElement(79, "div");
            b.AddAttribute(80, "class", "col-12");
            b.OpenElement(81, "div");
            b.AddAttribute(82, "class", "alert alert-warning py-2 small mb-0");
            b.AddMarkupContent(83, "<i class=\"bi bi-exclamation-triangle me-1\"></i>");
            b.AddContent(84, L["Tanim.LogoYok"].Value);
            b.AddContent(85, " ");
            b.OpenElement(86, "a");
            b.AddAttribute(87, "href", "ayarlar?sekme=logo");
            b.AddContent(88, L["Tanim.LogoYok.Link"].Value);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        else if (_kesifHata is not null)
        {
            b.OpenElement(89, "div");
            b.AddAttribute(90, "class", "col-12");
            b.OpenElement(91, "div");
            b.AddAttribute(92, "class", "alert alert-danger py-2 small mb-0 text-break");
            b.AddContent(93, string.Format(L["Logo.KesifHata"].Value, _kesifHata));
            b.CloseElement();
            b.CloseElement();
        }

        // Looked up once per render, because several branches below use it.
        var secili = SeciliFirma;

        b.OpenElement(94, "div");
        b.AddAttribute(95, "class", "col-sm-8 col-md-6");
        b.OpenElement(96, "label");
        b.AddAttribute(97, "class", "form-label");
        b.AddAttribute(98, "for", "t-firma");
        b.AddContent(99, L["Logo.Firma"].Value);
        b.CloseElement();
        b.OpenElement(101, "select");
        b.AddAttribute(102, "class", "form-select");
        b.AddAttribute(103, "id", "t-firma");
        // The value attribute and the per-option selected flags both reflect _t.Firma, so the
        // browser shows the right option.
        b.AddAttribute(104, "value", _t.Firma);
        b.AddAttribute(105, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, FirmaSecildi));
        // Disabled only when there is nothing to choose and no firm set. A stored firm keeps the
        // select enabled even with an empty list.
        b.AddAttribute(106, "disabled", _firmalar.Count == 0 && _t.Firma == 0);
        // The placeholder appears only while no firm is set. Its value "0" is ignored by
        // FirmaSecildi unless a loaded firm has number 0.
        if (_t.Firma == 0)
        {
            b.OpenElement(107, "option");
            b.AddAttribute(108, "value", "0");
            b.AddContent(109, L["Ortak.Secin"].Value);
            b.CloseElement();
        }
        // A stored firm that is missing from the loaded list still gets an option showing its
        // padded number, for example 12 as "012", so the current value remains visible.
        if (secili is null && _t.Firma > 0)
        {
            b.OpenElement(110, "option");
            b.AddAttribute(111, "value", _t.Firma);
            b.AddContent(112, $"{_t.Firma:000}");
            b.CloseElement();
        }
        foreach (var firma in _firmalar)
        {
            b.OpenElement(113, "option");
            b.AddAttribute(114, "value", firma.No);
            b.AddAttribute(115, "selected", firma.No == _t.Firma);
            // The label joins the padded number and the name, so firm 3 named "Merkez" appears as
            // "003 · Merkez".
            b.AddContent(116, $"{firma.No:000} · {firma.Ad}");
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(118, "div");
        b.AddAttribute(119, "class", "col-sm-4 col-md-3");
        b.OpenElement(120, "label");
        b.AddAttribute(121, "class", "form-label");
        b.AddAttribute(122, "for", "t-donem");
        b.AddContent(123, L["Logo.Donem"].Value);
        b.CloseElement();
        b.OpenElement(125, "select");
        b.AddAttribute(126, "class", "form-select");
        b.AddAttribute(127, "id", "t-donem");
        // int.Parse is used because every option value here is written from an integer period
        // number.
        b.AddAttribute(128, "value", _t.Donem);
        b.AddAttribute(129, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Ayarla(_t with { Donem = int.Parse((string)e.Value!) })));
        // Without a matching firm there are no periods to offer, so the select is locked.
        b.AddAttribute(130, "disabled", secili is null);
        // A single option shows the stored period with two digits (4 as "04"), or a dash when the
        // period is 0 or less.
        if (secili is null)
        {
            b.OpenElement(131, "option");
            b.AddAttribute(132, "value", _t.Donem);
            b.AddContent(133, _t.Donem > 0 ? _t.Donem.ToString("00") : "—");
            b.CloseElement();
        }
        else
        {
            foreach (var donem in secili.Donemler)
            {
                b.OpenElement(134, "option");
                b.AddAttribute(135, "value", donem.No);
                b.AddAttribute(136, "selected", donem.No == _t.Donem);
                b.AddContent(137, donem.Etiket);
                b.CloseElement();
            }
        }
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(139, "div");
        b.AddAttribute(140, "class", "col-12");
        b.OpenElement(141, "div");
        // The card's modifier class switches between "ok" and "uyari" depending on
        // CanliYazmaOnayliMi.
        b.AddAttribute(142, "class", "bt-kart bt-kart--" + (_t.CanliYazmaOnayliMi ? "ok" : "uyari") + " py-3");
        b.OpenElement(143, "div");
        b.AddAttribute(144, "class", "bt-kart__ust");
        b.AddMarkupContent(145, "<i class=\"bi bi-shield-exclamation\"></i>");
        b.AddContent(146, L["Tanim.CanliOnay"].Value);
        b.CloseElement();
        b.OpenElement(148, "p");
        b.AddAttribute(149, "class", "small text-body-secondary mb-2");
        b.AddContent(150, L["Tanim.CanliOnay.Aciklama"].Value);
        b.CloseElement();
        if (_t.CanliYazmaOnayliMi)
        {
            b.OpenElement(151, "div");
            b.AddAttribute(152, "class", "small mb-2");
            b.AddAttribute(153, "data-testid", "canli-onay-var");
            b.AddMarkupContent(154, "<i class=\"bi bi-check-circle-fill text-success me-1\"></i>");
            // The format arguments are the padded firm, the approver and the approval time in
            // local time as "dd.MM.yyyy HH:mm". A null time is passed as null, which string.Format
            // renders as empty.
            b.AddContent(155, string.Format(L["Tanim.CanliOnay.Veren"].Value,
                _t.Firma.ToString("000"),
                _t.CanliOnayVeren,
                _t.CanliOnayZamani?.ToLocalTime().ToString("dd.MM.yyyy HH:mm")));
            b.CloseElement();
            // Only admins can withdraw an existing approval.
            if (Admin)
            {
                b.OpenElement(156, "button");
                b.AddAttribute(157, "class", "btn btn-sm btn-outline-secondary");
                b.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnayKaldir));
                b.AddMarkupContent(159, "<i class=\"bi bi-x-circle me-1\"></i>");
                b.AddContent(160, L["Tanim.CanliOnay.Kaldir"].Value);
                b.CloseElement();
            }
        }
        else
        {
            b.OpenElement(161, "div");
            b.AddAttribute(162, "class", "small mb-2 text-body-secondary");
            b.AddContent(163, L["Tanim.CanliOnay.Yok"].Value);
            b.CloseElement();
            if (Admin)
            {
                b.OpenElement(164, "button");
                b.AddAttribute(165, "class", "btn btn-sm btn-outline-danger");
                b.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnayVerAsync));
                // Approval needs a real firm, so the button stays disabled while Firma is below 1.
                b.AddAttribute(167, "disabled", _t.Firma < 1);
                b.AddAttribute(168, "data-testid", "canli-onay-ver");
                b.AddMarkupContent(169, "<i class=\"bi bi-shield-check me-1\"></i>");
                b.AddContent(170, L["Tanim.CanliOnay.Ver"].Value);
                b.CloseElement();
            }
            else
            {
                // Non-admins see a lock hint instead of the grant button.
                b.OpenElement(171, "div");
                b.AddAttribute(172, "class", "calsalor-hint");
                b.AddMarkupContent(173, "<i class=\"bi bi-lock me-1\"></i>");
                b.AddContent(174, L["Tanim.CanliOnay.SadeceAdmin"].Value);
                b.CloseElement();
            }
        }
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Filter tab: account-code mode and inputs, trade groups, authorization codes, five special
    /// codes, a date range, currency switches and excluded payment types.
    /// </summary>
    private void SuzgecSekmesi(RenderTreeBuilder b)
    {
        b.OpenElement(176, "div");
        b.AddAttribute(177, "class", SekmeSinifi("suzgec"));
        b.OpenElement(178, "div");
        b.AddAttribute(179, "class", "row g-3");

        b.OpenElement(180, "div");
        b.AddAttribute(181, "class", "col-12");
        b.OpenElement(182, "label");
        b.AddAttribute(183, "class", "form-label");
        b.AddContent(184, L["Tanim.CariKodu"].Value);
        b.CloseElement();
        b.OpenElement(186, "div");
        b.AddAttribute(187, "class", "btn-group w-100");
        b.AddAttribute(188, "role", "group");
        // One radio per CariKoduTipi value, sharing a single name so they form one group. Each id
        // embeds the enum name, which ties every label to its radio.
        foreach (var tip in Enum.GetValues<CariKoduTipi>())
        {
            b.OpenElement(189, "input");
            b.AddAttribute(190, "type", "radio");
            b.AddAttribute(191, "class", "btn-check");
            b.AddAttribute(192, "name", "t-carikoduTipi");
            b.AddAttribute(193, "id", $"t-ck-{tip}");
            b.AddAttribute(194, "checked", _t.CariKoduTipi == tip);
            // The parameterless lambda uses the factory overload that ignores the event args. It
            // captures this iteration's tip.
            b.AddAttribute(195, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                () => Ayarla(_t with { CariKoduTipi = tip })));
            b.CloseElement();
            b.OpenElement(197, "label");
            b.AddAttribute(198, "class", "btn btn-outline-primary");
            b.AddAttribute(199, "for", $"t-ck-{tip}");
            b.AddContent(200, L["Tanim.CariTip." + tip].Value);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        // At the enum's default (zero) value, no code input is rendered at all.
        if (_t.CariKoduTipi != default)
        {
            b.OpenElement(201, "div");
            // In range mode the start field takes half the width, leaving room for the end field.
            b.AddAttribute(202, "class", _t.CariKoduTipi == CariKoduTipi.Aralik ? "col-md-6" : "col-md-12");
            b.OpenElement(203, "label");
            b.AddAttribute(204, "class", "form-label");
            b.AddAttribute(205, "for", "t-ck1");
            // The label changes with the mode: start code for a range, pattern for wildcard, plain
            // code otherwise.
            b.AddContent(206, _t.CariKoduTipi switch
            {
                CariKoduTipi.Aralik => L["Tanim.CariBaslangic"].Value,
                CariKoduTipi.Joker => L["Tanim.CariJoker"].Value,
                _ => L["Tanim.CariKodu"].Value,
            });
            b.CloseElement();
            b.OpenElement(208, "input");
            b.AddAttribute(209, "class", "form-control font-monospace");
            b.AddAttribute(210, "id", "t-ck1");
            b.AddAttribute(211, "maxlength", "64");
            b.AddAttribute(212, "value", _t.CariKodu);
            b.AddAttribute(213, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => Ayarla(_t with { CariKodu = (string)e.Value! })));
            b.CloseElement();
            if (_t.CariKoduTipi == CariKoduTipi.Joker)
            {
                b.OpenElement(214, "div");
                b.AddAttribute(215, "class", "calsalor-hint");
                b.AddContent(216, L["Tanim.CariJoker.Ipucu"].Value);
                b.CloseElement();
            }
            b.CloseElement();
        }

        // The end field exists only in range mode.
        if (_t.CariKoduTipi == CariKoduTipi.Aralik)
        {
            b.OpenElement(217, "div");
            b.AddAttribute(218, "class", "col-md-6");
            b.OpenElement(219, "label");
            b.AddAttribute(220, "class", "form-label");
            b.AddAttribute(221, "for", "t-ck2");
            b.AddContent(222, L["Tanim.CariBitis"].Value);
            b.CloseElement();
            b.OpenElement(224, "input");
            b.AddAttribute(225, "class", "form-control font-monospace");
            b.AddAttribute(226, "id", "t-ck2");
            b.AddAttribute(227, "maxlength", "64");
            b.AddAttribute(228, "value", _t.CariKoduBitis);
            b.AddAttribute(229, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => Ayarla(_t with { CariKoduBitis = (string)e.Value! })));
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(230, "div");
        b.AddAttribute(231, "class", "col-md-6");
        b.OpenElement(232, "label");
        b.AddAttribute(233, "class", "form-label");
        b.AddAttribute(234, "for", "t-ticari");
        b.AddContent(235, L["Tanim.TicariGruplar"].Value);
        b.CloseElement();
        b.OpenElement(237, "input");
        b.AddAttribute(238, "class", "form-control");
        b.AddAttribute(239, "id", "t-ticari");
        // The stored list is shown joined by ", ". A change is re-parsed by Ayir, so "A; B,,A" is
        // stored as ["A","B"] and shown back as "A, B".
        b.AddAttribute(240, "value", Liste(_t.TicariIslemGruplari));
        b.AddAttribute(241, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Ayarla(_t with { TicariIslemGruplari = Ayir((string?)e.Value) })));
        b.CloseElement();
        b.OpenElement(243, "div");
        b.AddAttribute(244, "class", "calsalor-hint");
        b.AddContent(245, L["Tanim.VirgulIpucu"].Value);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(247, "div");
        b.AddAttribute(248, "class", "col-md-6");
        b.OpenElement(249, "label");
        b.AddAttribute(250, "class", "form-label");
        b.AddAttribute(251, "for", "t-yetki");
        b.AddContent(252, L["Tanim.YetkiKodlari"].Value);
        b.CloseElement();
        b.OpenElement(254, "input");
        b.AddAttribute(255, "class", "form-control");
        b.AddAttribute(256, "id", "t-yetki");
        b.AddAttribute(257, "value", Liste(_t.YetkiKodlari));
        b.AddAttribute(258, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Ayarla(_t with { YetkiKodlari = Ayir((string?)e.Value) })));
        b.CloseElement();
        b.OpenElement(260, "div");
        b.AddAttribute(261, "class", "calsalor-hint");
        b.AddContent(262, L["Tanim.VirgulIpucu"].Value);
        b.CloseElement();
        b.CloseElement();

        // The for loop variable is shared across iterations, so it is copied into `no`. Without
        // the copy, every lambda would see the final value 6.
        for (var i = 1; i <= 5; i++)
        {
            var no = i;
            b.OpenElement(263, "div");
            b.AddAttribute(264, "class", "col-sm-6 col-lg-4");
            b.OpenElement(265, "label");
            b.AddAttribute(266, "class", "form-label");
            b.AddAttribute(267, "for", $"t-ok{no}");
            b.AddContent(268, string.Format(L["Tanim.OzelKod"].Value, no));
            b.CloseElement();
            b.OpenElement(270, "input");
            b.AddAttribute(271, "class", "form-control");
            b.AddAttribute(272, "id", $"t-ok{no}");
            // OzelKodMetni returns "" for slots with no stored list.
            b.AddAttribute(273, "value", OzelKodMetni(no));
            b.AddAttribute(274, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => OzelKodAyarla(no, (string)e.Value!)));
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(275, "div");
        b.AddAttribute(276, "class", "col-md-6");
        b.OpenElement(277, "label");
        b.AddAttribute(278, "class", "form-label");
        b.AddAttribute(279, "for", "t-tbas");
        b.AddContent(280, L["Tanim.TarihBaslangic"].Value);
        b.CloseElement();
        // CalsalorDate works with DateTime?, while the definition stores DateOnly?. The two Tarih
        // overloads convert in each direction.
        b.OpenComponent<CalsalorDate>(282);
        b.AddComponentParameter(283, "id", "t-tbas");
        b.AddComponentParameter(284, "Value", Tarih(_t.TarihBaslangic));
        b.AddComponentParameter(285, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this,
            d => Ayarla(_t with { TarihBaslangic = Tarih(d) })));
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(287, "div");
        b.AddAttribute(288, "class", "col-md-6");
        b.OpenElement(289, "label");
        b.AddAttribute(290, "class", "form-label");
        b.AddAttribute(291, "for", "t-tbit");
        b.AddContent(292, L["Tanim.TarihBitis"].Value);
        b.CloseElement();
        b.OpenComponent<CalsalorDate>(294);
        b.AddComponentParameter(295, "id", "t-tbit");
        b.AddComponentParameter(296, "Value", Tarih(_t.TarihBitis));
        b.AddComponentParameter(297, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this,
            d => Ayarla(_t with { TarihBitis = Tarih(d) })));
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(299, "div");
        b.AddAttribute(300, "class", "col-md-6");
        b.OpenElement(301, "div");
        b.AddAttribute(302, "class", "form-check form-switch");
        b.OpenElement(303, "input");
        b.AddAttribute(304, "class", "form-check-input");
        b.AddAttribute(305, "type", "checkbox");
        b.AddAttribute(306, "role", "switch");
        b.AddAttribute(307, "id", "t-dayrim");
        b.AddAttribute(308, "checked", _t.DovizAyrimi);
        b.AddAttribute(309, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Ayarla(_t with { DovizAyrimi = (bool)e.Value! })));
        b.CloseElement();
        b.OpenElement(311, "label");
        b.AddAttribute(312, "class", "form-check-label");
        b.AddAttribute(313, "for", "t-dayrim");
        b.AddContent(314, L["Tanim.DovizAyrimi"].Value);
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(316, "div");
        b.AddAttribute(317, "class", "calsalor-hint");
        b.AddContent(318, L["Tanim.DovizAyrimi.Ipucu"].Value);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(320, "div");
        b.AddAttribute(321, "class", "col-md-6");
        b.OpenElement(322, "div");
        b.AddAttribute(323, "class", "form-check form-switch");
        b.OpenElement(324, "input");
        b.AddAttribute(325, "class", "form-check-input");
        b.AddAttribute(326, "type", "checkbox");
        b.AddAttribute(327, "role", "switch");
        b.AddAttribute(328, "id", "t-dkapama");
        b.AddAttribute(329, "checked", _t.DovizliKapama);
        b.AddAttribute(330, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Ayarla(_t with { DovizliKapama = (bool)e.Value! })));
        b.CloseElement();
        b.OpenElement(332, "label");
        b.AddAttribute(333, "class", "form-check-label");
        b.AddAttribute(334, "for", "t-dkapama");
        b.AddContent(335, L["Tanim.DovizliKapama"].Value);
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(337, "div");
        b.AddAttribute(338, "class", "calsalor-hint");
        b.AddContent(339, L["Tanim.DovizliKapama.Ipucu"].Value);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(341, "div");
        b.AddAttribute(342, "class", "col-md-6");
        b.OpenElement(343, "label");
        b.AddAttribute(344, "class", "form-label");
        b.AddAttribute(345, "for", "t-haric");
        b.AddContent(346, L["Tanim.HaricOdeme"].Value);
        b.CloseElement();
        b.OpenElement(348, "input");
        b.AddAttribute(349, "class", "form-control");
        b.AddAttribute(350, "id", "t-haric");
        // Shown as a comma list. On change, Sayilar keeps only non-negative integers, so "3, x,
        // -2, 3" is stored as [3].
        b.AddAttribute(351, "value", string.Join(", ", _t.HaricOdemeTurleri));
        b.AddAttribute(352, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Ayarla(_t with { HaricOdemeTurleri = Sayilar((string?)e.Value) })));
        b.CloseElement();
        b.OpenElement(354, "div");
        b.AddAttribute(355, "class", "calsalor-hint");
        b.AddContent(356, L["Tanim.HaricOdeme.Ipucu"].Value);
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Trigger tab: a radio card for each Tetikleme value, plus extra settings for the two modes
    /// that need them.
    /// </summary>
    private void TetikSekmesi(RenderTreeBuilder b)
    {
        b.OpenElement(358, "div");
        b.AddAttribute(359, "class", SekmeSinifi("tetik"));
        b.OpenElement(360, "div");
        b.AddAttribute(361, "class", "d-grid gap-2 mb-3");
        foreach (var tt in Enum.GetValues<Tetikleme>())
        {
            b.OpenElement(362, "label");
            b.AddAttribute(363, "class", "bt-secenek " + (_t.Tetikleme == tt ? "bt-secenek--secili" : ""));
            b.OpenElement(364, "input");
            b.AddAttribute(365, "type", "radio");
            b.AddAttribute(366, "class", "form-check-input");
            b.AddAttribute(367, "name", "t-tetik");
            b.AddAttribute(368, "checked", _t.Tetikleme == tt);
            b.AddAttribute(369, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                () => Ayarla(_t with { Tetikleme = tt })));
            b.CloseElement();
            b.OpenElement(371, "span");
            b.OpenElement(372, "span");
            b.AddAttribute(373, "class", "fw-semibold");
            b.AddContent(374, L["Tanim.Tetik." + tt].Value);
            b.CloseElement();
            b.OpenElement(375, "span");
            b.AddAttribute(376, "class", "d-block small text-body-secondary");
            b.AddContent(377, L["Tanim.Tetik." + tt + ".Aciklama"].Value);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        // Only the scheduled mode shows a schedule form and only the automatic mode shows a
        // polling interval. Any other mode adds nothing below the cards.
        if (_t.Tetikleme == Tetikleme.ZamaniGelince)
        {
            b.OpenComponent<AjanZamanlamaFormu>(378);
            b.AddComponentParameter(379, "Id", "tanim-zaman");
            b.AddComponentParameter(380, "Value", _t.Zamanlama);
            b.AddComponentParameter(381, "ValueChanged", EventCallback.Factory.Create<ZamanlamaAyari>(this,
                z => Ayarla(_t with { Zamanlama = z })));
            // Passed explicitly, so read-only mode also reaches the child component, in addition
            // to the surrounding disabled fieldset.
            b.AddComponentParameter(382, "Disabled", SaltOkur);
            b.CloseComponent();
        }
        else if (_t.Tetikleme == Tetikleme.Otomatik)
        {
            b.OpenElement(383, "div");
            b.AddAttribute(384, "style", "max-width:260px");
            b.OpenElement(385, "label");
            b.AddAttribute(386, "class", "form-label");
            b.AddAttribute(387, "for", "t-izleme");
            b.AddContent(388, L["Tanim.IzlemeAraligi"].Value);
            b.CloseElement();
            b.OpenElement(390, "input");
            b.AddAttribute(391, "class", "form-control");
            b.AddAttribute(392, "id", "t-izleme");
            b.AddAttribute(393, "type", "number");
            b.AddAttribute(394, "min", "1");
            b.AddAttribute(395, "max", "1440");
            // The 1–1440 bounds are only input attributes, and Sayi does not clamp. Empty or
            // non-numeric text falls back to 5.
            b.AddAttribute(396, "value", _t.IzlemeAraligiDk);
            b.AddAttribute(397, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => Ayarla(_t with { IzlemeAraligiDk = Sayi((string?)e.Value, 5) })));
            b.CloseElement();
            b.OpenElement(399, "div");
            b.AddAttribute(400, "class", "calsalor-hint");
            b.AddContent(401, L["Tanim.IzlemeAraligi.Ipucu"].Value);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Apply tab: a radio card for each UygulamaKipi, a license note, the approval period, e-mail
    /// groups, and two switches.
    /// </summary>
    private void UygulamaSekmesi(RenderTreeBuilder b)
    {
        b.OpenElement(403, "div");
        b.AddAttribute(404, "class", SekmeSinifi("uygulama"));
        b.OpenElement(405, "div");
        b.AddAttribute(406, "class", "d-grid gap-2 mb-3");
        foreach (var uk in Enum.GetValues<UygulamaKipi>())
        {
            b.OpenElement(407, "label");
            b.AddAttribute(408, "class", "bt-secenek " + (_t.Uygulama == uk ? "bt-secenek--secili" : ""));
            b.OpenElement(409, "input");
            b.AddAttribute(410, "type", "radio");
            b.AddAttribute(411, "class", "form-check-input");
            b.AddAttribute(412, "name", "t-uyg");
            b.AddAttribute(413, "checked", _t.Uygulama == uk);
            b.AddAttribute(414, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                () => Ayarla(_t with { Uygulama = uk })));
            b.CloseElement();
            b.OpenElement(416, "span");
            b.OpenElement(417, "span");
            b.AddAttribute(418, "class", "fw-semibold");
            b.AddContent(419, L["Tanim.Uyg." + uk].Value);
            b.CloseElement();
            b.OpenElement(420, "span");
            b.AddAttribute(421, "class", "d-block small text-body-secondary");
            b.AddContent(422, L["Tanim.Uyg." + uk + ".Aciklama"].Value);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        // The license notice is shown whenever the definition's YaziyorMu is true.
        if (_t.YaziyorMu)
        {
            b.OpenElement(423, "div");
            b.AddAttribute(424, "class", "alert alert-info py-2 small");
            b.AddMarkupContent(425, "<i class=\"bi bi-key me-1\"></i>");
            b.AddContent(426, L["Tanim.Uyg.Lisans"].Value);
            b.CloseElement();
        }

        b.OpenElement(427, "div");
        b.AddAttribute(428, "class", "row g-3");

        // The approval period applies only to the wait-for-approval mode. Text that does not parse
        // falls back to 3 days.
        if (_t.Uygulama == UygulamaKipi.OnayBekle)
        {
            b.OpenElement(429, "div");
            b.AddAttribute(430, "class", "col-md-4");
            b.OpenElement(431, "label");
            b.AddAttribute(432, "class", "form-label");
            b.AddAttribute(433, "for", "t-onaysure");
            b.AddContent(434, L["Tanim.OnaySuresi"].Value);
            b.CloseElement();
            b.OpenElement(436, "input");
            b.AddAttribute(437, "class", "form-control");
            b.AddAttribute(438, "id", "t-onaysure");
            b.AddAttribute(439, "type", "number");
            b.AddAttribute(440, "min", "1");
            b.AddAttribute(441, "max", "30");
            b.AddAttribute(442, "value", _t.OnaySuresiGun);
            b.AddAttribute(443, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => Ayarla(_t with { OnaySuresiGun = Sayi((string?)e.Value, 3) })));
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(444, "div");
        b.AddAttribute(445, "class", "col-12");
        b.OpenElement(446, "label");
        b.AddAttribute(447, "class", "form-label");
        b.AddContent(448, L["Tanim.EpostaGruplari"].Value);
        b.CloseElement();
        // With no groups configured, a hint and a settings link replace the checkboxes.
        if (_gruplar.Count == 0)
        {
            b.OpenElement(449, "div");
            b.AddAttribute(450, "class", "calsalor-hint");
            b.AddContent(451, L["Tanim.EpostaGrupYok"].Value);
            b.AddContent(452, " ");
            b.OpenElement(453, "a");
            b.AddAttribute(454, "href", "ayarlar?sekme=eposta");
            b.AddContent(455, L["Tanim.EpostaGrupLink"].Value);
            b.CloseElement();
            b.CloseElement();
        }
        else
        {
            b.OpenElement(456, "div");
            b.AddAttribute(457, "class", "d-flex flex-wrap gap-3");
            foreach (var grup in _gruplar)
            {
                // Copied into a local, so each checkbox's lambda and its id use this group's code.
                var kod = grup.Kod;
                b.OpenElement(458, "div");
                b.AddAttribute(459, "class", "form-check");
                b.OpenElement(460, "input");
                b.AddAttribute(461, "class", "form-check-input");
                b.AddAttribute(462, "type", "checkbox");
                b.AddAttribute(463, "id", "t-g-" + kod);
                // The box is checked when the code appears in the definition's list. GrupAyarla
                // keeps that list free of duplicates.
                b.AddAttribute(464, "checked", _t.EpostaGruplari.Contains(kod));
                b.AddAttribute(465, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => GrupAyarla(kod, (bool)e.Value!)));
                b.CloseElement();
                b.OpenElement(467, "label");
                b.AddAttribute(468, "class", "form-check-label");
                b.AddAttribute(469, "for", "t-g-" + kod);
                b.AddContent(470, grup.Ad);
                b.AddContent(471, " ");
                b.OpenElement(472, "span");
                b.AddAttribute(473, "class", "text-body-secondary small");
                b.AddContent(474, "(");
                // Shows in brackets how many addresses the group holds.
                b.AddContent(475, grup.Adresler.Count);
                b.AddContent(476, ")");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            b.OpenElement(478, "div");
            b.AddAttribute(479, "class", "calsalor-hint mt-1");
            b.OpenElement(480, "a");
            b.AddAttribute(481, "href", "ayarlar?sekme=eposta");
            b.AddContent(482, L["Tanim.EpostaGrupLink"].Value);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(484, "div");
        b.AddAttribute(485, "class", "col-12");
        b.OpenElement(486, "div");
        b.AddAttribute(487, "class", "form-check form-switch");
        b.OpenElement(488, "input");
        b.AddAttribute(489, "class", "form-check-input");
        b.AddAttribute(490, "type", "checkbox");
        b.AddAttribute(491, "role", "switch");
        b.AddAttribute(492, "id", "t-bos");
        // Stored as-is from the checkbox's bool value.
        b.AddAttribute(493, "checked", _t.BosCalismadaEposta);
        b.AddAttribute(494, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Ayarla(_t with { BosCalismadaEposta = (bool)e.Value! })));
        b.CloseElement();
        b.OpenElement(496, "label");
        b.AddAttribute(497, "class", "form-check-label");
        b.AddAttribute(498, "for", "t-bos");
        b.AddContent(499, L["Tanim.BosCalismadaEposta"].Value);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(501, "div");
        b.AddAttribute(502, "class", "col-12");
        b.OpenElement(503, "div");
        b.AddAttribute(504, "class", "form-check form-switch");
        b.OpenElement(505, "input");
        b.AddAttribute(506, "class", "form-check-input");
        b.AddAttribute(507, "type", "checkbox");
        b.AddAttribute(508, "role", "switch");
        b.AddAttribute(509, "id", "t-maske");
        b.AddAttribute(510, "data-testid", "tanim-unvan-maske");
        // Toggles the definition's UnvanMaskele flag. The hint below comes from localization.
        b.AddAttribute(511, "checked", _t.UnvanMaskele);
        b.AddAttribute(512, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Ayarla(_t with { UnvanMaskele = (bool)e.Value! })));
        b.CloseElement();
        b.OpenElement(514, "label");
        b.AddAttribute(515, "class", "form-check-label");
        b.AddAttribute(516, "for", "t-maske");
        b.AddContent(517, L["Tanim.UnvanMaskele"].Value);
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(519, "div");
        b.AddAttribute(520, "class", "calsalor-hint");
        b.AddContent(521, L["Tanim.UnvanMaskeleIpucu"].Value);
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Footer: the first button closes without saving and reads "Close" in read-only mode, "Cancel"
    /// otherwise. The save button is left out entirely when read-only, and is disabled while a save
    /// runs.
    /// </summary>
    private void Alt(RenderTreeBuilder b)
    {
        b.OpenElement(531, "button");
        b.AddAttribute(532, "class", "btn btn-outline-secondary");
        b.AddAttribute(533, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KapatAsync));
        b.AddContent(534, SaltOkur ? L["Ortak.Kapat"].Value : L["Ortak.Vazgec"].Value);
        b.CloseElement();
        if (!SaltOkur)
        {
            b.OpenElement(535, "button");
            b.AddAttribute(536, "class", "btn btn-primary");
            b.AddAttribute(537, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KaydetAsync));
            b.AddAttribute(538, "disabled", _mesgul);
            b.AddAttribute(539, "data-testid", "tanim-kaydet");
            if (_mesgul)
                b.AddMarkupContent(540, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
            else
                b.AddMarkupContent(541, "<i class=\"bi bi-check2 me-1\"></i>");
            b.AddContent(542, L["Ortak.Kaydet"].Value);
            b.CloseElement();
        }
    }

    // ─── Görünüm-modeli yardımcıları ─────

    private string OzelKodMetni(int no) => _t.OzelKodlar.TryGetValue(no, out var l) ? Liste(l) : "";

    /// <summary>
    /// Joins a list for display with ", ". It is the inverse of Ayir for already-clean lists.
    /// </summary>
    private static string Liste(IEnumerable<string> l) => string.Join(", ", l);

    /// <summary>
    /// Splits on comma, semicolon or newline, trims each part, drops empty parts and removes exact
    /// (case-sensitive) duplicates while keeping the first order. Null gives an empty list, and "a,
    /// A ;\n a" gives ["a","A"].
    /// </summary>
    private static List<string> Ayir(string? s)
        => (s ?? "").Split(',', ';', '\n').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// Parses each Ayir token. Tokens that fail to parse become -1 and are filtered out together
    /// with negative numbers, then duplicates are removed. "5, abc, 5, 07" gives [5, 7].
    /// </summary>
    private static List<int> Sayilar(string? s)
        => Ayir(s).Select(x => int.TryParse(x, out var n) ? n : -1).Where(n => n >= 0).Distinct().ToList();

    /// <summary>
    /// Returns the fallback when the text is null, empty or not an integer.
    /// </summary>
    private static int Sayi(string? s, int varsayilan) => int.TryParse(s, out var n) ? n : varsayilan;

    /// <summary>
    /// Converts a date to a DateTime at midnight, passing null through.
    /// </summary>
    private static DateTime? Tarih(DateOnly? d) => d?.ToDateTime(TimeOnly.MinValue);
    /// <summary>
    /// Drops the time part, so any time of day maps back to the same date.
    /// </summary>
    private static DateOnly? Tarih(DateTime? d) => d is null ? null : DateOnly.FromDateTime(d.Value);
}
