/*
 * Shows a small licence status chip that links to the licence page. On initialisation it asks the
 * gate for the current status, applies it, then subscribes to StateChanged. Each later change is
 * marshalled onto the renderer with InvokeAsync before the fields are updated and a re-render is
 * requested. Uygula turns a status into level, visibility, CSS class, icon, text and tooltip. The
 * chip is drawn only while _gorunur is true, which a valid licence keeps false unless DaimaGoster
 * is set.
 */
using Erp.Licensing.Client.Gate;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Erp.Licensing.Client.Blazor;

/// <summary>Her sayfada gösterilen gezgin durum cipi: kapıdan tek
/// gerçeği (<see cref="LicenseStatus"/>) dinler, değişince kendini yeniler.
/// Kapı örneği dışarıdan enjekte edilir.</summary>
public class LisansCipi : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<LisansStrings> L { get; set; } = null!;
    [Inject] private ILicenseGate Kapi { get; set; } = null!;

    /// <summary>Tıklayınca gidilecek lisans sayfası; host'un istediği yerle geçilir.</summary>
    [Parameter]
    public string Adres { get; set; } = "/yonetim/lisans";

    /// <summary>Serbest iken de cipi çiz (örn. bakım ekranı); varsayılan yalnız
    /// iyi olmayan hâllerde görünür.</summary>
    [Parameter]
    public bool DaimaGoster { get; set; }

    private string _cipSinifi = LisansGorunum.CipSinifi(LisansSeviye.Uyari);
    private string _ikon = LisansGorunum.Ikon(LisansSeviye.Uyari);
    private string _metin = "";
    private string _baslik = "";
    /// <summary>
    /// False until the first status is applied, so nothing renders while GetStateAsync is pending.
    /// </summary>
    private bool _gorunur;
    /// <summary>
    /// Set only after subscribing, so Dispose never removes a handler that was not added, for
    /// example when disposal comes before initialisation finishes.
    /// </summary>
    private bool _abone;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_gorunur)
        {
            builder.OpenElement(0, "a");
            builder.AddAttribute(1, "class", _cipSinifi);
            builder.AddAttribute(2, "href", Adres);
            builder.AddAttribute(3, "title", _baslik);
            builder.AddAttribute(4, "aria-label", L["Lisans_Cip_Etiket"].Value);

            builder.OpenElement(5, "i");
            builder.AddAttribute(6, "class", $"bi {_ikon} calsalor-lisans-cip__ikon");
            builder.AddAttribute(7, "aria-hidden", "true");
            builder.CloseElement();
            builder.AddMarkupContent(8, "\r\n        ");

            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "calsalor-lisans-cip__metin");
            builder.AddContent(11, _metin);
            builder.CloseElement();

            builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        var durum = await Kapi.GetStateAsync();
        Uygula(durum);
        Kapi.StateChanged += Degisti;
        _abone = true;
    }

    /// <summary>
    /// The event may be raised off the renderer's context, so the update runs through InvokeAsync.
    /// The returned task is discarded.
    /// </summary>
    private void Degisti(object? gonderen, LicenseStatus durum) =>
        _ = InvokeAsync(() =>
        {
            Uygula(durum);
            StateHasChanged();
        });

    private void Uygula(LicenseStatus durum)
    {
        var seviye = LisansGorunum.Seviye(durum);
        _gorunur = LisansGorunum.CipGorunur(seviye, DaimaGoster);
        _cipSinifi = LisansGorunum.CipSinifi(seviye);
        _ikon = LisansGorunum.Ikon(seviye);
        _metin = L[LisansGorunum.DurumAnahtari(durum.State)].Value;

        // Lütuf süresindeyken kalan süre başlığa eklenir.
        var ipucu = durum.State == ObtaZa.Core.Api.LicenseState.Grace && durum.GraceRemaining > TimeSpan.Zero
            ? " · " + L["Lisans_Grace_Kalan", LisansGorunum.SureMetni(
                durum.GraceRemaining,
                L["Lisans_Sure_Gun"].Value,
                L["Lisans_Sure_Saat"].Value,
                L["Lisans_Sure_Dakika"].Value)].Value
            : "";
        // Example: in Grace with 2 days 5 hours left, SureMetni yields "2 <day> 5 <hour>" with the
        // localized suffixes. That text is passed as the argument of Lisans_Grace_Kalan and
        // appended after " · ". In any other state the tooltip equals the chip text.
        _baslik = _metin + ipucu;
    }

    public void Dispose()
    {
        if (_abone)
        {
            Kapi.StateChanged -= Degisti;
        }
    }
}
