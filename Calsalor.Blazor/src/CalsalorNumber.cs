/*
 * Renders a text input for a nullable decimal, optionally wrapped in an input group with a
 * currency suffix. The shown text is held in _metin and switches between a grouped editing form
 * while focused and a formatted display form otherwise, both produced by CalsalorSayiBicimi. On
 * change, the typed text is passed to Uygula with the current value, digit count and bounds, and
 * the result is reformatted. If the result differs from Value, ValueChanged is raised and a
 * cascading EditContext is notified. OnParametersSet leaves the text alone while the user is
 * editing and the bound value has not changed.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Calsalor.Blazor;

/// <summary>
/// Sayı girdisi. Odaktayken gruplu düzenleme metni, odak dışında biçimli
/// gösterim kullanılır (<see cref="CalsalorSayiBicimi"/>). <see cref="Currency"/>
/// verilirse girdi bir <c>input-group</c> içinde, ardında para birimi
/// etiketiyle (<c>input-group-text</c>) çizilir.
/// </summary>
public class CalsalorNumber : ComponentBase
{
    [Parameter] public decimal? Value { get; set; }
    [Parameter] public EventCallback<decimal?> ValueChanged { get; set; }
    [Parameter] public Expression<Func<decimal?>>? ValueExpression { get; set; }
    [Parameter] public int Decimals { get; set; } = 2;
    [Parameter] public string? Currency { get; set; }
    [Parameter] public decimal? Min { get; set; }
    [Parameter] public decimal? Max { get; set; }
    [Parameter] public bool Readonly { get; set; }
    [Parameter] public bool Invalid { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public string? CssClass { get; set; }
    [Parameter] public string? InputCssClass { get; set; }
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object>? Attrs { get; set; }
    [CascadingParameter] private EditContext? EditContext { get; set; }

    /// <summary>
    /// Decimals is normalised by CalsalorSayiBicimi.Basamak before any formatting or parsing uses
    /// it.
    /// </summary>
    private int Basamak => CalsalorSayiBicimi.Basamak(Decimals);

    private string Sinif
    {
        get
        {
            var s = new List<string> { "form-control", "text-end", "calsalor-number" };
            // Currency doluyken CssClass sarmalayıcıya gider; yalın kullanımda
            // girdinin kendisine eklenir.
            if (string.IsNullOrEmpty(Currency) && !string.IsNullOrWhiteSpace(CssClass))
                s.Add(CssClass!.Trim());
            if (!string.IsNullOrWhiteSpace(InputCssClass)) s.Add(InputCssClass!.Trim());
            // Invalid sets both Bootstrap's is-invalid class and aria-invalid, so the visual and
            // accessible states stay in step.
            if (Invalid) s.Add("is-invalid");
            return string.Join(' ', s);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (string.IsNullOrEmpty(Currency))
        {
            __builder.AddContent(0, Girdi);
            return;
        }
        __builder.OpenElement(1, "div");
        // CssClass is placed on the wrapper here, and Sinif leaves it off the input in this case,
        // so it is applied only once.
        __builder.AddAttribute(2, "class", "input-group " + CssClass);
        __builder.AddContent(3, Girdi);
        __builder.AddMarkupContent(4, "\n        ");
        __builder.OpenElement(5, "span");
        __builder.AddAttribute(6, "class", "input-group-text");
        __builder.AddContent(7, Currency);
        __builder.CloseElement();
        __builder.CloseElement();
    }

    private RenderFragment Girdi => __builder =>
    {
        __builder.OpenElement(8, "input");
        // Extra attributes from the caller are added first; the component's own attributes follow.
        __builder.AddMultipleAttributes(9, Attrs);
        __builder.AddAttribute(10, "type", "text");
        __builder.AddAttribute(11, "class", Sinif);
        __builder.AddAttribute(12, "inputmode", CalsalorSayiBicimi.KlavyeIpucu(Basamak));
        __builder.AddAttribute(13, "autocomplete", "off");
        __builder.AddAttribute(14, "spellcheck", "false");
        // Exposes the normalized digit count on the element as a data attribute alongside
        // data-calsalor-ham.
        __builder.AddAttribute(15, "data-calsalor-sayi", Basamak);
        __builder.AddAttribute(16, "data-calsalor-ham");
        __builder.AddAttribute(17, "placeholder", Placeholder);
        // The value is bound one way from _metin. With no oninput handler, typed text reaches the
        // component only through the change event.
        __builder.AddAttribute(18, "value", _metin);
        // Blazor omits a boolean attribute whose value is false and an attribute whose value is
        // null, so neither readonly nor aria-invalid appears in the default state.
        __builder.AddAttribute(19, "readonly", Readonly);
        __builder.AddAttribute(20, "aria-invalid", Invalid ? "true" : null);
        __builder.AddAttribute(21, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, Odak));
        __builder.AddAttribute(22, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, DegistiAsync));
        __builder.CloseElement();
    };

    /// <summary>
    /// The last value written into _metin; comparing it with Value tells whether the parent changed
    /// the number while the input was focused.
    /// </summary>
    private decimal? _son;
    private bool _odakta;
    private string _metin = "";
    /// <summary>
    /// Forces the first parameter set to build the text even while focused.
    /// </summary>
    private bool _ilk = true;

    protected override void OnParametersSet()
    {
        // Odaktayken değer değişmedikçe metne dokunma — düzenleme yarıda kesilmez.
        if (!_ilk && _odakta && _son == Value) return;
        _ilk = false;
        _son = Value;
        _metin = _odakta
            ? CalsalorSayiBicimi.DuzenleGruplu(Value)
            : CalsalorSayiBicimi.Goster(Value, Basamak);
    }

    private void Odak()
    {
        // Read-only inputs never switch to the editing form and keep showing the display text.
        if (Readonly) return;
        _odakta = true;
        _metin = CalsalorSayiBicimi.DuzenleGruplu(Value);
    }

    private async Task DegistiAsync(ChangeEventArgs e)
    {
        // There is no blur handler, so the change event is the only place where the focus flag is
        // cleared.
        _odakta = false;
        var girilen = e.Value?.ToString() ?? "";
        var yeni = CalsalorSayiBicimi.Uygula(girilen, Value, Basamak, Min, Max);
        var metin = CalsalorSayiBicimi.Goster(yeni, Basamak);
        // Biçimli metin öncekiyle aynıysa fark hesabı girdiyi güncellemez; önce
        // girilen metin bir kez çizilir, ardından biçimli metin geri yazılır.
        if (metin == _metin && girilen != metin)
        {
            _metin = girilen;
            StateHasChanged();
            // Yielding lets the render with the raw typed text happen before _metin is set back to
            // the formatted text, so the next render sees a difference and rewrites the input.
            await Task.Yield();
        }
        _son = yeni; _metin = metin;
        // No event is raised when the parsed value equals the current one, for example when the
        // typed text only reformats to the same number.
        if (yeni == Value) return;
        // Value is updated locally before raising the event, so the bound value and _son already
        // match when the parent re-renders.
        Value = yeni;
        await ValueChanged.InvokeAsync(yeni);
        // Form doğrulamasını tetikle.
        if (EditContext is not null && ValueExpression is not null)
            EditContext.NotifyFieldChanged(FieldIdentifier.Create(ValueExpression));
    }
}
