/*
 * Wraps a native date input bound to a nullable DateTime. The value is written as yyyy-MM-dd, the
 * format the browser's date input uses. Each change is parsed back from that format and reported
 * through ValueChanged.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Calsalor.Blazor;

/// <summary>Tarih kutusu (tarayıcının tarih seçicisi); boşaltılınca <c>null</c> bildirir.</summary>
public class CalsalorDate : ComponentBase
{
    [Parameter] public DateTime? Value { get; set; }
    [Parameter] public EventCallback<DateTime?> ValueChanged { get; set; }
    /// <summary>Kutuya olduğu gibi geçen öznitelikler (ör. <c>id</c>, <c>disabled</c>).</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object>? Attrs { get; set; }

    private Task Degisti(ChangeEventArgs e)
    {
        // An empty or unparsable value fails TryParseExact and becomes null, so clearing the box
        // reports null.
        DateTime? yeni = DateTime.TryParseExact(e.Value?.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? t : null;
        Value = yeni;
        return ValueChanged.InvokeAsync(yeni);
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "input");
        b.AddAttribute(1, "type", "date");
        b.AddAttribute(2, "class", "form-control calsalor-date-input");
        // Attributes added later win. A class in Attrs therefore replaces the default class, while
        // value and onchange set below cannot be overridden from Attrs.
        b.AddMultipleAttributes(3, Attrs);
        b.AddAttribute(4, "value", Value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Degisti));
        b.CloseElement();
    }
}
