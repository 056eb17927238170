using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Calsalor.Blazor.Auth.Components;

/// <summary>
/// Parola alanı: etiket, parola kutusu ve gözlü ikonlarıyla görünürlük düğmesi.
/// </summary>
public class CalsalorParolaAlani : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Ids, labels and the show button are matched only through Id: the label's for, the input
        // id and data-calsalor-parola-goster all carry it, so two fields sharing an Id on one page
        // would toggle or label the wrong box.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "calsalor-auth__alan");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "calsalor-auth__etiket");
        builder.AddAttribute(4, "for", Id);
        builder.AddContent(5, Etiket);
        builder.CloseElement();
        builder.AddMarkupContent(6, "\r\n    ");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "calsalor-auth__parola");

        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "id", Id);
        builder.AddAttribute(11, "name", Ad);
        builder.AddAttribute(12, "type", "password");
        builder.AddAttribute(13, "class", "calsalor-auth__girdi");
        builder.AddAttribute(14, "autocomplete", Otomatik);
        builder.AddAttribute(15, "required");
        // Odak is written as a boolean attribute, so only a true value renders autofocus; with
        // several fields set true the browser picks just one.
        builder.AddAttribute(16, "autofocus", Odak);
        // A null EnAz drops the minlength attribute entirely, so leaving EnAz unset means no
        // length limit is sent to the browser.
        builder.AddAttribute(17, "minlength", EnAz);
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n        ");

        builder.OpenElement(19, "button");
        // type="button" keeps a click on the eye from submitting the surrounding form.
        builder.AddAttribute(20, "type", "button");
        builder.AddAttribute(21, "class", "calsalor-auth__goster");
        // The button only names its input by id; the reveal behaviour lives in script that reads
        // this attribute, and aria-pressed starts at false for that script to flip.
        builder.AddAttribute(22, "data-calsalor-parola-goster", Id);
        builder.AddAttribute(23, "title", CalsalorKimlikMetinleri.Al("ParolaGoster"));
        builder.AddAttribute(24, "aria-label", CalsalorKimlikMetinleri.Al("ParolaGoster"));
        builder.AddAttribute(25, "aria-pressed", "false");
        builder.AddMarkupContent(26,
            "<svg class=\"calsalor-auth__ikon calsalor-auth__ikon--goz\" viewBox=\"0 0 24 24\" aria-hidden=\"true\">"
            + "<path d=\"M2 12s3.6-7 10-7 10 7 10 7-3.6 7-10 7S2 12 2 12Z\"></path>"
            + "<circle cx=\"12\" cy=\"12\" r=\"3\"></circle></svg>\r\n            ");
        builder.AddMarkupContent(27,
            "<svg class=\"calsalor-auth__ikon calsalor-auth__ikon--gozkapali\" viewBox=\"0 0 24 24\" aria-hidden=\"true\">"
            + "<path d=\"M3 3l18 18M10.6 5.1A10.9 10.9 0 0 1 12 5c6.4 0 10 7 10 7a17.7 17.7 0 0 1-3.2 4.1M6.6 6.6C3.9 8.3 2 12 2 12s3.6 7 10 7a10 10 0 0 0 5.4-1.6M9.9 9.9a3 3 0 0 0 4.2 4.2\"></path></svg>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Kutunun ve etiketin bağlantı kimliği — sayfada benzersiz olmalı.</summary>
    [Parameter, EditorRequired]
    public string Id { get; set; } = default!;

    /// <summary>Alanın gönderi adı (<c>currentPassword</c>, <c>newPassword</c>...).</summary>
    [Parameter, EditorRequired]
    public string Ad { get; set; } = default!;

    /// <summary>Alanın okunur etiketi.</summary>
    [Parameter, EditorRequired]
    public string Etiket { get; set; } = default!;

    /// <summary>Sayfanın birincil alanı — yalnız tek olmalı.</summary>
    [Parameter]
    public bool Odak { get; set; }

    /// <summary>En az karakter sayısı (<c>Secenekler.ParolaEnAzUzunluk</c>).</summary>
    [Parameter]
    public int? EnAz { get; set; }

    /// <summary>
    /// Tarayıcıya verilen <c>autocomplete</c> ipucu: giriş/doğrulama/eski parola için
    /// "current-password", yaratan/değiştiren parola için "new-password".
    /// </summary>
    [Parameter]
    public string Otomatik { get; set; } = "current-password";
}
