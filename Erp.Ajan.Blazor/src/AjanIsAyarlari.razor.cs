/*
 * Renders the settings card of one agent job and saves its schedule and e-mail options.
 * OnParametersSetAsync loads five things into private fields: the schedule, the stored e-mail
 * setting, the recipient groups and two module license flags. BuildRenderTree shows a spinner
 * until both settings are loaded, then draws the schedule form and the e-mail controls from those
 * fields. Change handlers only swap in new values, so edits stay in the component until
 * KaydetAsync writes both settings back and then raises OnKaydet.
 */
using Erp.Ajan.Ayarlar;
using Erp.Ajan.Blazor.Resources;
using Erp.Ajan.Eposta;
using Erp.Ajan.Isler;
using Erp.Ajan.Lisans;
using Erp.Ajan.Zamanlama;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Erp.Ajan.Blazor;

/// <summary>
/// Bir işin ayar kartı: zamanlama + e-posta.
/// </summary>
public class AjanIsAyarlari : ComponentBase
{
    /// <summary>
    /// The job's code keys both stored settings and is built into every element id. Its default
    /// schedule and schedule module feed loading and the license check.
    /// </summary>
    [Parameter][EditorRequired] public IAjanIsi Isi { get; set; } = default!;
    [Parameter] public RenderFragment? ChildContent { get; set; }
    /// <summary>Kaydet'e basılınca çağrılır (ör. <c>SayfaKaydetAsync</c>).</summary>
    [Parameter] public EventCallback OnKaydet { get; set; }
    /// <summary>Konu şablonundaki yer tutuculara eklenecekler — işe özel, ör. <c>["aday"]</c>.</summary>
    [Parameter] public IReadOnlyList<string> EkYerTutucular { get; set; } = Array.Empty<string>();

    [Inject] private AjanSecenekleri Secenekler { get; set; } = default!;
    [Inject] private IAjanLisans Lisans { get; set; } = default!;
    /// <summary>
    /// Used for reading in OnParametersSetAsync and for writing in KaydetAsync.
    /// </summary>
    [Inject] private AjanAyarlari Ayarlar { get; set; } = default!;
    [Inject] private IStringLocalizer<AjanMetinleri> L { get; set; } = default!;

    /// <summary>
    /// Starts empty rather than null, so the Count check and the loop in the render work before the
    /// groups are loaded.
    /// </summary>
    private IReadOnlyList<AliciGrubu> _gruplar = Array.Empty<AliciGrubu>();
    /// <summary>
    /// Both settings stay null until OnParametersSetAsync assigns them. The render tests for null
    /// before reading any of their members.
    /// </summary>
    private ZamanlamaAyari _zaman = default!;
    private EpostaAyari _eposta = default!;
    /// <summary>
    /// These flags default to true and keep that value until the license checks at the end of
    /// loading return.
    /// </summary>
    private bool _zamanLisansli = true, _epostaLisansli = true;
    /// <summary>
    /// Set only while KaydetAsync runs, and bound to the Save button's disabled attribute.
    /// </summary>
    private bool _mesgul;
    private bool _hata;
    /// <summary>
    /// A null message hides the status span. _hata decides whether a shown message is coloured as
    /// an error or as a success.
    /// </summary>
    private string? _mesaj;

    /// <summary>
    /// Six fixed names followed by the job-specific ones. For example, EkYerTutucular of ["aday"]
    /// gives urun, is, durum, ozet, tarih, saat, aday.
    /// </summary>
    private IEnumerable<string> YerTutucular => new[] { "urun", "is", "durum", "ozet", "tarih", "saat" }.Concat(EkYerTutucular);
    /// <summary>
    /// Wraps each name in braces and joins them with spaces. The example above becomes "{urun} {is}
    /// {durum} {ozet} {tarih} {saat} {aday}".
    /// </summary>
    private string YerTutucuMetni => string.Join(" ", YerTutucular.Select(y => "{" + y + "}"));

    /// <summary>
    /// Sequence numbers are fixed literals per source position, which Blazor's diffing relies on.
    /// The loop reuses 65–76 for every group, and branches keep their own numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "calsalor-card ajan-kart");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "d-flex align-items-center mb-3");
        b.OpenElement(4, "h3");
        b.AddAttribute(5, "class", "ajan-kart__baslik mb-0");
        b.AddMarkupContent(6, "<i class=\"bi bi-calendar2-week me-2\"></i>");
        b.AddContent(7, Isi.Ad);
        b.CloseElement();
        b.AddMarkupContent(8, "\n        ");
        b.OpenElement(9, "span");
        b.AddAttribute(10, "class", "badge bg-body-tertiary text-body border ms-2 font-monospace");
        b.AddContent(11, Isi.Kod);
        b.CloseElement();
        b.CloseElement();

        // Both settings are tested because _zaman is assigned before _eposta is awaited. A render
        // in between still shows the spinner.
        if (_zaman is null || _eposta is null)
        {
            b.OpenElement(12, "div");
            b.AddAttribute(13, "class", "text-body-secondary");
            b.AddMarkupContent(14, "<span class=\"spinner-border spinner-border-sm me-2\"></span>");
            b.AddContent(15, L["Ortak.Yukleniyor"].Value);
            b.CloseElement();
        }
        else
        {
            b.OpenElement(16, "div");
            b.AddAttribute(17, "class", "row g-4");

            // Zamanlama sütunu
            b.OpenElement(18, "div");
            b.AddAttribute(19, "class", "col-lg-6");
            b.OpenElement(20, "h4");
            b.AddAttribute(21, "class", "ajan-alt-baslik");
            b.AddContent(22, L["Is.Zamanlama"].Value);
            b.CloseElement();
            b.AddMarkupContent(23, "\n                ");
            b.OpenComponent<AjanZamanlamaFormu>(24);
            // Prefixing the job code keeps ids distinct between cards for different jobs.
            b.AddComponentParameter(25, "Id", "z-" + Isi.Kod);
            // Passes null when the schedule module is licensed. Otherwise it passes the localized
            // "module closed" text formatted with the module name.
            b.AddComponentParameter(26, "KapaliNedeni",
                _zamanLisansli ? null : string.Format(L["Lisans.ModulKapali"].Value, Isi.ZamanlamaModulu));
            b.AddComponentParameter(27, "Value", _zaman);
            // The child form reports a whole new ZamanlamaAyari, which replaces the field. Nothing
            // is stored until Save.
            b.AddComponentParameter(28, "ValueChanged",
                EventCallback.Factory.Create<ZamanlamaAyari>(this, v => _zaman = v));
            b.CloseComponent();
            b.CloseElement();
            b.AddMarkupContent(29, "\n            ");

            // E-posta sütunu
            b.OpenElement(30, "div");
            b.AddAttribute(31, "class", "col-lg-6");
            b.OpenElement(32, "h4");
            b.AddAttribute(33, "class", "ajan-alt-baslik");
            b.AddContent(34, L["Is.Eposta"].Value);
            b.CloseElement();
            b.AddMarkupContent(35, "\n                ");

            b.OpenElement(36, "div");
            b.AddAttribute(37, "class", "form-check form-switch mb-3");
            b.OpenElement(38, "input");
            b.AddAttribute(39, "class", "form-check-input");
            b.AddAttribute(40, "type", "checkbox");
            b.AddAttribute(41, "role", "switch");
            b.AddAttribute(42, "id", "e-" + Isi.Kod + "-aktif");
            b.AddAttribute(43, "checked", _eposta.Aktif);
            // Each `with` expression builds a new record copy with one property changed, so
            // _eposta is replaced, never mutated.
            b.AddAttribute(44, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => _eposta = _eposta with { Aktif = (bool)e.Value! }));
            b.CloseElement();
            b.AddMarkupContent(45, "\n                    ");
            b.OpenElement(46, "label");
            b.AddAttribute(47, "class", "form-check-label fw-semibold");
            b.AddAttribute(48, "for", "e-" + Isi.Kod + "-aktif");
            b.AddContent(49, L["Is.Eposta.Aktif"].Value);
            b.CloseElement();
            // Without an e-mail license, only this warning hint is added under the switch.
            if (!_epostaLisansli)
            {
                b.OpenElement(50, "div");
                b.AddAttribute(51, "class", "calsalor-hint text-warning-emphasis");
                b.AddMarkupContent(52, "<i class=\"bi bi-lock me-1\"></i>");
                b.AddContent(53, string.Format(L["Lisans.ModulKapali"].Value, Secenekler.EpostaModulu));
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(54, "\n                ");

            b.OpenElement(55, "fieldset");
            // A disabled fieldset disables every control inside it, so all e-mail options lock
            // while the switch is off. Blazor omits the attribute when the value is false.
            b.AddAttribute(56, "disabled", !_eposta.Aktif);
            b.OpenElement(57, "label");
            b.AddAttribute(58, "class", "form-label");
            b.AddContent(59, L["Is.Eposta.Gruplar"].Value);
            b.CloseElement();
            // Shows a hint when no groups exist. The empty flex container below is still rendered.
            if (_gruplar.Count == 0)
            {
                b.OpenElement(60, "div");
                b.AddAttribute(61, "class", "calsalor-hint mb-2");
                b.AddContent(62, L["Is.Eposta.GrupYok"].Value);
                b.CloseElement();
            }
            b.OpenElement(63, "div");
            b.AddAttribute(64, "class", "d-flex flex-wrap gap-2 mb-3");
            foreach (var g in _gruplar)
            {
                // The comparison ignores case, matching the case-insensitive removal in
                // GrupDegistir, so "A" and "a" count as the same group.
                var secili = _eposta.GruplarVeyaBos.Contains(g.Kod, StringComparer.OrdinalIgnoreCase);
                b.OpenElement(65, "input");
                b.AddAttribute(66, "type", "checkbox");
                b.AddAttribute(67, "class", "btn-check");
                b.AddAttribute(68, "id", "e-" + Isi.Kod + "-" + g.Kod);
                b.AddAttribute(69, "checked", secili);
                // foreach gives each iteration its own g, so each checkbox toggles its own group
                // code.
                b.AddAttribute(70, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => GrupDegistir(g.Kod)));
                b.CloseElement();
                b.AddMarkupContent(71, "\n                            ");
                b.OpenElement(72, "label");
                b.AddAttribute(73, "class", "btn btn-sm btn-outline-primary");
                b.AddAttribute(74, "for", "e-" + Isi.Kod + "-" + g.Kod);
                // The tooltip lists the group's addresses separated by "; ".
                b.AddAttribute(75, "title", string.Join("; ", g.Adresler));
                b.AddContent(76, g.Ad);
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(77, "\n                    ");

            b.OpenElement(78, "label");
            b.AddAttribute(79, "class", "form-label");
            b.AddAttribute(80, "for", "e-" + Isi.Kod + "-konu");
            b.AddContent(81, L["Is.Eposta.Konu"].Value);
            b.CloseElement();
            b.AddMarkupContent(82, "\n                    ");
            b.OpenElement(83, "input");
            b.AddAttribute(84, "class", "form-control mb-1");
            b.AddAttribute(85, "id", "e-" + Isi.Kod + "-konu");
            b.AddAttribute(86, "value", _eposta.KonuSablonu);
            b.AddAttribute(87, "maxlength", "200");
            // onchange fires when the input commits, not on each keystroke. A null value is stored
            // as an empty string.
            b.AddAttribute(88, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => _eposta = _eposta with { KonuSablonu = (string?)e.Value ?? string.Empty }));
            b.CloseElement();
            b.AddMarkupContent(89, "\n                    ");
            b.OpenElement(90, "div");
            b.AddAttribute(91, "class", "calsalor-hint mb-3");
            b.AddContent(92, L["Is.Eposta.Konu.Ipucu"].Value);
            b.AddContent(93, " ");
            // The hint shows the braced placeholder list, including any job-specific ones.
            b.AddContent(94, YerTutucuMetni);
            b.CloseElement();
            b.AddMarkupContent(95, "\n                    ");

            b.OpenElement(96, "div");
            b.AddAttribute(97, "class", "form-check");
            b.OpenElement(98, "input");
            b.AddAttribute(99, "class", "form-check-input");
            b.AddAttribute(100, "type", "checkbox");
            b.AddAttribute(101, "id", "e-" + Isi.Kod + "-yh");
            b.AddAttribute(102, "checked", _eposta.YalnizSorunda);
            b.AddAttribute(103, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => _eposta = _eposta with { YalnizSorunda = (bool)e.Value! }));
            b.CloseElement();
            b.OpenElement(104, "label");
            b.AddAttribute(105, "class", "form-check-label");
            b.AddAttribute(106, "for", "e-" + Isi.Kod + "-yh");
            b.AddContent(107, L["Is.Eposta.YalnizSorunda"].Value);
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(108, "\n                    ");

            b.OpenElement(109, "div");
            b.AddAttribute(110, "class", "form-check");
            b.OpenElement(111, "input");
            b.AddAttribute(112, "class", "form-check-input");
            b.AddAttribute(113, "type", "checkbox");
            b.AddAttribute(114, "id", "e-" + Isi.Kod + "-he");
            b.AddAttribute(115, "checked", _eposta.HtmlEk);
            b.AddAttribute(116, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => _eposta = _eposta with { HtmlEk = (bool)e.Value! }));
            b.CloseElement();
            b.OpenElement(117, "label");
            b.AddAttribute(118, "class", "form-check-label");
            b.AddAttribute(119, "for", "e-" + Isi.Kod + "-he");
            b.AddContent(120, L["Is.Eposta.HtmlEk"].Value);
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(121, "\n                    ");

            b.OpenElement(122, "div");
            b.AddAttribute(123, "class", "form-check");
            b.OpenElement(124, "input");
            b.AddAttribute(125, "class", "form-check-input");
            b.AddAttribute(126, "type", "checkbox");
            b.AddAttribute(127, "id", "e-" + Isi.Kod + "-xe");
            b.AddAttribute(128, "checked", _eposta.ExcelEk);
            b.AddAttribute(129, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => _eposta = _eposta with { ExcelEk = (bool)e.Value! }));
            b.CloseElement();
            b.OpenElement(130, "label");
            b.AddAttribute(131, "class", "form-check-label");
            b.AddAttribute(132, "for", "e-" + Isi.Kod + "-xe");
            b.AddContent(133, L["Is.Eposta.ExcelEk"].Value);
            b.CloseElement();
            b.CloseElement();

            b.CloseElement(); // fieldset
            b.CloseElement(); // e-posta sütunu

            // Optional extra content from the parent gets a full-width row between the settings
            // and the Save button.
            if (ChildContent != null)
            {
                b.OpenElement(134, "div");
                b.AddAttribute(135, "class", "col-12");
                b.AddContent(136, ChildContent);
                b.CloseElement();
            }

            b.OpenElement(137, "div");
            b.AddAttribute(138, "class", "col-12 d-flex align-items-center gap-2");
            b.OpenElement(139, "button");
            b.AddAttribute(140, "class", "btn btn-primary");
            // KaydetAsync has no parameter, so the factory wraps it and ignores the mouse event
            // args.
            b.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KaydetAsync));
            b.AddAttribute(142, "disabled", _mesgul);
            b.AddMarkupContent(143, "<i class=\"bi bi-check2 me-1\"></i>");
            b.AddContent(144, L["Ortak.Kaydet"].Value);
            b.CloseElement();
            if (_mesaj != null)
            {
                b.OpenElement(145, "span");
                // Red for a caught exception message, green for the saved message.
                b.AddAttribute(146, "class", "small " + (_hata ? "text-danger" : "text-success"));
                b.AddContent(147, _mesaj);
                b.CloseElement();
            }
            b.CloseElement();

            b.CloseElement(); // row
        }

        b.CloseElement(); // section
    }

    /// <summary>
    /// Runs each time parameters are set, so a later parameter update reloads both settings and
    /// discards unsaved edits. Because the first await is not complete, Blazor renders the spinner
    /// meanwhile.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _zaman = await Ayarlar.ZamanlamaAsync(Isi.Kod, Isi.VarsayilanZamanlama);
        // The fallback applies when no stored e-mail setting is found. Its subject template uses
        // only names that appear in YerTutucular.
        _eposta = await Ayarlar.NesneAsync<EpostaAyari>(IsAyarAnahtarlari.Eposta(Isi.Kod))
                  ?? new EpostaAyari(false, null, "[{urun}] {is} — {durum} · {tarih}", false, true, true);
        _gruplar = await AliciGrubu.OkuAsync(Ayarlar);
        _zamanLisansli = await Lisans.ModulAcikAsync(Isi.ZamanlamaModulu);
        // The e-mail module name comes from the injected options. The schedule module comes from
        // the job itself.
        _epostaLisansli = await Lisans.ModulAcikAsync(Secenekler.EpostaModulu);
    }

    /// <summary>Gruba işaretle/çıkar — toggle.</summary>
    private void GrupDegistir(string kod)
    {
        var liste = _eposta.GruplarVeyaBos.ToList();
        // RemoveAll drops every case-insensitive match and returns the count. With ["A"] and "a",
        // one is removed and nothing is added, so the result is []. With [] and "A", nothing is
        // removed, so the code is added. With ["A","a"] and "A", two are removed and "A" is added
        // back.
        if (liste.RemoveAll(x => string.Equals(x, kod, StringComparison.OrdinalIgnoreCase)) != 1 && !liste.Contains(kod))
            liste.Add(kod);
        // A new list is given to a new record, leaving the previous _eposta instance unchanged.
        _eposta = _eposta with { Gruplar = liste };
    }

    /// <summary>
    /// Writes the edited schedule and e-mail setting, then notifies the parent. Any exception
    /// becomes the status message instead of propagating.
    /// </summary>
    private async Task KaydetAsync()
    {
        _mesgul = true;
        try
        {
            // The writes run in order. If the e-mail write throws, the schedule has already been
            // stored.
            await Ayarlar.ZamanlamaYazAsync(Isi.Kod, _zaman);
            await Ayarlar.NesneYazAsync(IsAyarAnahtarlari.Eposta(Isi.Kod), _eposta);
            // The parent callback runs only after both writes succeed. An exception it throws is
            // caught and shown like a save error.
            await OnKaydet.InvokeAsync();
            _mesaj = L["Ortak.Kaydedildi"];
            _hata = false;
        }
        catch (Exception x)
        {
            // The exception's own message is shown to the user with error styling.
            _mesaj = x.Message;
            _hata = true;
        }
        finally
        {
            // Re-enables the button whether saving succeeded or failed.
            _mesgul = false;
        }
    }
}
