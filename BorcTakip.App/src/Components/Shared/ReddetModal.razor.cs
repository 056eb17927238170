/*
 * Wraps a CalsalorModal that asks whether to reject the item named by Ad, with a textarea for an
 * optional reason and footer buttons to cancel or confirm. The parent owns the open state: closing
 * only raises OpenChanged(false), and OnParametersSet clears the typed reason once the parent
 * passes Open as false. Confirming sends the trimmed reason through OnReddet, then requests
 * closing.
 */
using Calsalor.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using BorcTakip.App.Resources;

namespace BorcTakip.App.Components.Shared;

/// <summary>
/// Reddetme penceresi: isteğe bağlı bir neden alır ve onaylanınca bunu <see cref="OnReddet"/> ile bildirir;
/// boş neden <c>null</c> olarak geçer.
/// </summary>
public class ReddetModal : ComponentBase
{
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;

    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }
    /// <summary>
    /// Receives null, not an empty string, when the reason is blank or whitespace only.
    /// </summary>
    [Parameter] public EventCallback<string> OnReddet { get; set; }
    [Parameter] public string Ad { get; set; } = "";

    private string? _neden;
    /// <summary>
    /// True while OnaylaAsync is awaiting the parent; it disables the confirm button and adds a
    /// spinner.
    /// </summary>
    private bool _surer;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<CalsalorModal>(0);
        __builder.AddComponentParameter(1, "Open", Open);
        __builder.AddComponentParameter(2, "Title", L["Islem.ReddetBaslik"].Value);
        __builder.AddComponentParameter(3, "Width", "min(520px,94vw)");
        // The OnClose callback and the Vazgec button both route to KapatAsync, which leaves Open
        // unchanged here and waits for the parent to pass it back.
        __builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, KapatAsync));
        __builder.AddComponentParameter(5, "L_Close", L["Ortak.Kapat"].Value);
        __builder.AddComponentParameter(6, "Icon", "bi-x-octagon");
        __builder.AddAttribute(7, "Body", (RenderFragment)(b2 =>
        {
            b2.OpenElement(8, "p");
            b2.AddAttribute(9, "class", "mb-3");
            b2.AddContent(10, string.Format(L["Islem.ReddetSoru"].Value, Ad));
            b2.CloseElement();
            b2.AddMarkupContent(11, "\r\n        ");
            b2.OpenElement(12, "label");
            b2.AddAttribute(13, "class", "form-label");
            b2.AddAttribute(14, "for", "reddet-neden");
            b2.AddContent(15, L["Islem.ReddetNeden"]);
            b2.CloseElement();
            b2.AddMarkupContent(16, "\r\n        ");
            b2.OpenElement(17, "textarea");
            b2.AddAttribute(18, "id", "reddet-neden");
            b2.AddAttribute(19, "class", "form-control");
            b2.AddAttribute(20, "rows", "3");
            // The 500-character limit is enforced only by the browser; _neden itself has no length
            // check.
            b2.AddAttribute(21, "maxlength", "500");
            b2.AddAttribute(22, "data-testid", "reddet-neden");
            // This is manual two-way binding: each input event writes _neden, and
            // SetUpdatesAttributeName marks value as changed by the element so the diff keeps the
            // textarea and the field in step.
            b2.AddAttribute(23, "value", BindConverter.FormatValue(_neden));
            b2.AddAttribute(24, "oninput", EventCallback.Factory.CreateBinder(this, deger => _neden = deger, _neden));
            b2.SetUpdatesAttributeName("value");
            b2.CloseElement();
            b2.AddMarkupContent(25, "\r\n        ");
            b2.OpenElement(26, "div");
            b2.AddAttribute(27, "class", "calsalor-hint mt-1");
            b2.AddContent(28, L["Islem.ReddetIpucu"]);
            b2.CloseElement();
        }));
        __builder.AddAttribute(29, "Footer", (RenderFragment)(b2 =>
        {
            b2.OpenElement(30, "button");
            b2.AddAttribute(31, "class", "btn btn-outline-secondary");
            b2.AddAttribute(32, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, KapatAsync));
            b2.AddContent(33, L["Ortak.Vazgec"]);
            b2.CloseElement();
            b2.AddMarkupContent(34, "\r\n        ");
            b2.OpenElement(35, "button");
            b2.AddAttribute(36, "class", "btn btn-danger");
            b2.AddAttribute(37, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnaylaAsync));
            b2.AddAttribute(38, "disabled", _surer);
            b2.AddAttribute(39, "data-testid", "reddet-tamam");
            if (_surer)
            {
                b2.AddMarkupContent(40, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
            }
            b2.AddMarkupContent(41, "<i class=\"bi bi-x-lg me-1\"></i>");
            b2.AddContent(42, L["Islem.Reddet"]);
            b2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // Clearing only while closed means parent re-renders during editing keep the text, but
        // reopening starts empty.
        if (!Open)
        {
            _neden = null;
        }
    }

    private Task KapatAsync() => OpenChanged.InvokeAsync(false);

    private async Task OnaylaAsync()
    {
        _surer = true;
        try
        {
            // For example, "  missing document  " is passed as "missing document", and "   " as
            // null. The parent handler is awaited before closing, so if it throws, the close is
            // skipped and the modal stays open with the text, while finally still re-enables the
            // button.
            await OnReddet.InvokeAsync(string.IsNullOrWhiteSpace(_neden) ? null : _neden.Trim());
            await OpenChanged.InvokeAsync(false);
        }
        finally
        {
            _surer = false;
        }
    }
}
