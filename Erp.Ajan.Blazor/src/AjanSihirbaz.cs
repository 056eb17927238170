/*
 * Renders a multi-step wizard. CalsalorSteps receives the titles, current step, completion flags
 * and a change callback, and the active step's content is produced inside it by calling
 * ChildContent with Adim. Under it come Back, a step counter, and either Next or Finish. Every
 * step change, from the indicator or from the buttons, goes through Git, which checks the range,
 * updates Adim and raises AdimChanged for two-way binding.
 */
using Calsalor.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Erp.Ajan.Blazor;

/// <summary>
/// Çok adımlı sihirbaz gövdesi. Adım başlıkları ve tamamlanma işaretleri
/// <see cref="CalsalorSteps"/> gösterge çubuğunda çizilir. Etkin adımın içeriği
/// altta gösterilir, en altta Geri, adım sayacı ve İleri/Bitir düğmeleri
/// bulunur. İleri düğmesi <see cref="Zorunlu"/> ile, Bitir düğmesi
/// <see cref="Tamamlananlar"/> ile devre dışı bırakılabilir.
/// </summary>
public class AjanSihirbaz : ComponentBase
{
    [Inject] private IStringLocalizer<Resources.AjanMetinleri> L { get; set; } = default!;

    /// <summary>Adım başlıkları; adım sayısı buradan türer.</summary>
    [Parameter, EditorRequired] public List<string> Basliklar { get; set; } = new();

    /// <summary>Etkin adımın içeriği (0 tabanlı adım indeksiyle).</summary>
    [Parameter, EditorRequired] public RenderFragment<int> ChildContent { get; set; } = default!;

    /// <summary>Etkin adım (0 tabanlı; iki yönlü).</summary>
    [Parameter] public int Adim { get; set; }

    /// <summary>Adım değişince.</summary>
    [Parameter] public EventCallback<int> AdimChanged { get; set; }

    /// <summary>Adım başına tamamlanma durumu: göstergede işaretlenir; biri
    /// eksikse Bitir devre dışı kalır.</summary>
    [Parameter] public IReadOnlyList<bool>? Tamamlananlar { get; set; }

    /// <summary>Etkin adım için false dönerse İleri devre dışı kalır.</summary>
    [Parameter] public Func<int, bool>? Zorunlu { get; set; }

    /// <summary>Son adımda Bitir'e basılınca.</summary>
    [Parameter] public EventCallback OnBitir { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ajan-sihirbaz calsalor-card");

        builder.OpenComponent<CalsalorSteps>(2);
        // The step count shown by the indicator and the counter, and used by Git's range check,
        // all come from Basliklar.Count.
        builder.AddComponentParameter(3, "Titles", Basliklar);
        builder.AddComponentParameter(4, "Current", Adim);
        // Clicks on the step indicator go through Git, so they get the same range check as the
        // buttons.
        builder.AddComponentParameter(5, "CurrentChanged", EventCallback.Factory.Create<int>(this, Git));
        builder.AddComponentParameter(6, "Completed", Tamamlananlar);
        builder.AddComponentParameter(7, "L_StepsAria", L["Sihirbaz.Adimlar"].Value);
        builder.AddComponentParameter(8, "L_DoneAria", L["Sihirbaz.Tamam"].Value);
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(10, "div");
            b.AddAttribute(11, "class", "ajan-sihirbaz__govde");
            // ChildContent is called with the current index on every render, so only the active
            // step's content is built.
            b.AddContent(12, ChildContent(Adim));
            b.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(13, " ");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "ajan-sihirbaz__alt");

        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "btn btn-outline-secondary");
        // Back is disabled on step 0; Git would also ignore the resulting -1.
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Git(Adim - 1)));
        builder.AddAttribute(19, "disabled", Adim == 0);
        builder.AddMarkupContent(20, "<i class=\"bi bi-arrow-left me-1\"></i>");
        builder.AddContent(21, L["Sihirbaz.Geri"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(22, " ");

        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "small text-body-secondary");
        // The counter gets a 1-based position and the total; for example, Adim 2 with five titles
        // passes 3 and 5.
        builder.AddContent(25, string.Format(L["Sihirbaz.AdimSayaci"].Value, Adim + 1, Basliklar.Count));
        builder.CloseElement();

        // Next appears on every step but the last. With an empty title list, Count - 1 is -1, so
        // Finish is shown instead.
        if (Adim < Basliklar.Count - 1)
        {
            // Comparing with false means a missing Zorunlu or a true result keeps Next enabled;
            // only an explicit false disables it.
            bool eksik = Zorunlu?.Invoke(Adim) == false;
            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "class", "btn btn-primary");
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Git(Adim + 1)));
            builder.AddAttribute(29, "disabled", eksik);
            builder.AddAttribute(30, "title", eksik ? L["Sihirbaz.Eksik"].Value : "");
            builder.AddContent(31, L["Sihirbaz.Ileri"].Value);
            builder.AddMarkupContent(32, "<i class=\"bi bi-arrow-right ms-1\"></i>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", "btn btn-success");
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBitir));
            // Finish is disabled when any flag is false; a null or empty list leaves it enabled.
            builder.AddAttribute(36, "disabled", Tamamlananlar?.Any(t => !t) ?? false);
            builder.AddMarkupContent(37, "<i class=\"bi bi-check2-circle me-1\"></i>");
            builder.AddContent(38, L["Sihirbaz.Bitir"].Value);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Indexes outside 0 to Count - 1 are ignored. Adim is set before the callback so this
    /// component moves on even without a bound parent, although a parent re-render can pass a
    /// different value back in.
    /// </summary>
    private async Task Git(int i)
    {
        if (i < 0 || i >= Basliklar.Count)
            return;
        Adim = i;
        await AdimChanged.InvokeAsync(i);
    }
}
