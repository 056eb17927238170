using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Erp.Ajan.Blazor.Resources;
using Microsoft.Extensions.Localization;

namespace Erp.Ajan.Blazor;

/// <summary>
/// Çalışma / süreç durumu rozeti: renkli nokta ve yerelleştirilmiş etiket.
/// Durum değerleri (<c>Hata/Basarili</c> gibi) tek yerde CSS sınıfına eşleştirilir.
/// </summary>
public class AjanDurumRozeti : ComponentBase
{
    /// <summary>
    /// The empty default still renders, as a neutral badge looking up the key "Durum.".
    /// </summary>
    [Parameter][EditorRequired] public string Durum { get; set; } = "";
    [Parameter] public string Title { get; set; }

    [Inject] private IStringLocalizer<AjanMetinleri> L { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "ajan-rozet ajan-rozet--" + Sinif);
        // A null Title leaves the title attribute out.
        builder.AddAttribute(2, "title", Title);
        builder.AddMarkupContent(3, "<i class=\"ajan-rozet__nokta\" aria-hidden=\"true\"></i>");
        builder.AddContent(4, Metin);
        builder.CloseElement();
    }

    /// <summary>
    /// Several status names share one style. Any unlisted value, including the empty default, gets
    /// "notr".
    /// </summary>
    private string Sinif => Durum switch
    {
        "Basarili" or "Temiz" or "Tamam" => "ok",
        "Uyari" or "Sari" => "uyari",
        "Eksik" or "Hata" or "Kirmizi" => "hata",
        "Suruyor" => "suruyor",
        _ => "notr"
    };

    /// <summary>Etiket anahtarı (<c>Durum.{Durum}</c>) yoksa ham değer basılır.</summary>
    private string Metin => !L["Durum." + Durum].ResourceNotFound ? L["Durum." + Durum].Value : Durum;
}
