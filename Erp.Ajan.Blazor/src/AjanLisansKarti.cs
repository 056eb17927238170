/*
 * Reads the agent's license state from IAjanLisans and renders it as a card built by hand in
 * BuildRenderTree. The card has a header with a refresh button, then either a loading line or the
 * state details. OnInitializedAsync runs once: it decides whether the offline block appears,
 * subscribes to the change event if that service is registered, and loads the first state. The
 * refresh button and the change handler both replace the same _d field that the render reads.
 * Dispose removes the subscription taken during initialization, so the two must stay paired.
 */
using Erp.Ajan.Lisans;
using Erp.Licensing.Client.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Erp.Ajan.Blazor;

/// <summary>
/// Ajanın lisans kartı. Ajanın kendi lisansını (<see cref="AjanLisansDurumu"/>)
/// gösterir: geçerlilik rozeti, durum, bitiş tarihi ve modül ekranlarının
/// açık/kilitli durumu (<see cref="Moduller"/> listesi). Süresi dolmamış bir
/// eşleştirme varsa kodu, bitişi ve adresi gösterilir.
/// <para>
/// <see cref="CevrimdisiYuzey"/> kayıtlıysa <see cref="CevrimdisiLisans"/>
/// bileşeni bir <see cref="ErrorBoundary"/> içinde kartın altında çizilir;
/// hata verirse kartın geri kalanı etkilenmez.
/// </para>
/// <para>
/// <see cref="IAjanLisansOlaylari"/> kayıtlıysa değişiklik olayını dinler
/// ve durumu yeniden okuyup çizer.
/// </para>
/// </summary>
public class AjanLisansKarti : ComponentBase, IDisposable
{
    /// <summary>
    /// Optional services are resolved through this provider with GetService, so a missing
    /// registration gives null instead of failing injection of the whole component.
    /// </summary>
    [Inject] private IServiceProvider Sp { get; set; } = default!;
    [Inject] private IAjanLisans Lisans { get; set; } = default!;
    [Inject] private IStringLocalizer<Resources.AjanMetinleri> L { get; set; } = default!;

    /// <summary>Modülün ekranları: (dal adı, görünen ad); her biri açık ya da
    /// kilitli olarak listelenir.</summary>
    [Parameter] public IReadOnlyList<(string Dal, string Ad)> Moduller { get; set; } = Array.Empty<(string, string)>();

    /// <summary>Kayıtlıysa çevrimdışı lisans bileşenini kart içinde göster.</summary>
    [Parameter] public bool CevrimdisiGoster { get; set; } = true;

    /// <summary>
    /// Stays null until the first DurumAsync finishes; while it is null the render shows only the
    /// loading text under the header.
    /// </summary>
    private AjanLisansDurumu? _d;
    /// <summary>
    /// True only while a refresh is awaited; it disables the button and swaps the arrow icon for a
    /// spinner.
    /// </summary>
    private bool _mesgul;
    /// <summary>
    /// Computed once in OnInitializedAsync, so later changes to CevrimdisiGoster or to the service
    /// registrations do not show or hide the offline block.
    /// </summary>
    private bool _cevrimdisi;
    /// <summary>
    /// Keeps the exact instance that was subscribed, so Dispose detaches from that same instance.
    /// </summary>
    private IAjanLisansOlaylari? _olaylar;

    /// <summary>
    /// Sequence numbers are fixed literals per source position, which Blazor's diffing relies on;
    /// inside the module loop every item reuses the same numbers 33 to 42.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "calsalor-card ajan-kart");

        // Başlık ve yenile düğmesi
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex align-items-center mb-2");
        builder.OpenElement(4, "h3");
        builder.AddAttribute(5, "class", "ajan-kart__baslik mb-0");
        builder.AddMarkupContent(6, "<i class=\"bi bi-shield-check me-2\"></i>");
        builder.AddContent(7, L["Lisans.Baslik"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(8, " ");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "btn btn-sm btn-outline-secondary ms-auto");
        // The callback targets this component, so Blazor re-renders after the handler's
        // synchronous part and again when its task completes; that is how the spinner appears and
        // then disappears.
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, YenileAsync));
        builder.AddAttribute(12, "disabled", _mesgul);
        if (_mesgul)
            builder.AddMarkupContent(13, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
        else
            builder.AddMarkupContent(14, "<i class=\"bi bi-arrow-clockwise me-1\"></i>");
        builder.AddContent(15, L["Lisans.Yenile"].Value);
        builder.CloseElement();
        builder.CloseElement();

        if (_d == null)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "text-body-secondary small");
            builder.AddContent(18, L["Ortak.Yukleniyor"].Value);
            builder.CloseElement();
        }
        else
        {
            // Durum satırı
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "mb-3");
            builder.OpenComponent<AjanDurumRozeti>(21);
            // The badge gets only two values: a valid license shows as "Basarili" and anything
            // else as "Atlandi", whatever the detailed status is.
            builder.AddComponentParameter(22, "Durum", _d.Gecerli ? "Basarili" : "Atlandi");
            builder.CloseComponent();
            builder.AddMarkupContent(23, " ");
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "ms-2 fw-semibold");
            builder.AddContent(26, DurumMetni(_d.Durum));
            builder.CloseElement();
            if (_d.Bitis is { } bitis)
            {
                builder.OpenElement(27, "span");
                builder.AddAttribute(28, "class", "ms-2 text-body-secondary small");
                // The localized text is used as a format string with the end date as its single
                // argument, converted to local time and formatted as day.month.year.
                builder.AddContent(29, string.Format(L["Lisans.Bitis"].Value, bitis.ToLocalTime().ToString("dd.MM.yyyy")));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(30, " ");

            // Modül ekranları
            builder.OpenElement(31, "ul");
            builder.AddAttribute(32, "class", "list-unstyled mb-2");
            foreach (var (dal, ad) in Moduller)
            {
                // Each entry is checked against the license by its branch name only; the display
                // name is never used for the check.
                bool acik = _d.ModulAcik(dal);
                builder.OpenElement(33, "li");
                builder.AddAttribute(34, "class", "d-flex align-items-center gap-2 py-1");
                builder.OpenElement(35, "i");
                builder.AddAttribute(36, "class", "bi " + (acik ? "bi-unlock-fill text-success" : "bi-lock-fill text-body-tertiary"));
                builder.CloseElement();
                builder.AddMarkupContent(37, " ");
                builder.OpenElement(38, "span");
                builder.AddContent(39, ad);
                builder.CloseElement();
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "class", "font-monospace small text-body-secondary ms-auto");
                builder.AddContent(42, dal);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // Süresi dolmamış eşleştirme
            if (_d.Eslesme is { } eslesme && eslesme.Bitis > DateTimeOffset.UtcNow)
            {
                // This block is shown only while the pairing's end time is later than the current
                // UTC time. Expiry is checked only when rendering, so an expired pairing stays
                // visible until the next render.
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "alert alert-info small mb-3");
                builder.AddAttribute(45, "role", "status");
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "fw-semibold mb-1");
                builder.AddMarkupContent(48, "<i class=\"bi bi-link-45deg me-1\"></i>");
                builder.AddContent(49, L["Lisans.Eslesme.Baslik"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(50, " ");
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "mb-2");
                builder.AddContent(53, L["Lisans.Eslesme.Aciklama"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(54, " ");
                builder.OpenElement(55, "dl");
                builder.AddAttribute(56, "class", "row mb-0");

                builder.OpenElement(57, "dt");
                builder.AddAttribute(58, "class", "col-sm-4 text-body-secondary fw-medium");
                builder.AddContent(59, L["Lisans.Eslesme.Kod"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(60, " ");
                builder.OpenElement(61, "dd");
                builder.AddAttribute(62, "class", "col-sm-8 mb-1");
                builder.OpenElement(63, "code");
                builder.AddAttribute(64, "class", "fs-6 user-select-all");
                // user-select-all lets the whole pairing code be selected with one click for
                // copying.
                builder.AddContent(65, eslesme.Kod);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(66, " ");

                builder.OpenElement(67, "dt");
                builder.AddAttribute(68, "class", "col-sm-4 text-body-secondary fw-medium");
                builder.AddContent(69, L["Lisans.Eslesme.Bitis"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(70, " ");
                builder.OpenElement(71, "dd");
                builder.AddAttribute(72, "class", "col-sm-8 mb-1");
                // The full pairing end time is shown in local time, down to the minute.
                builder.AddContent(73, eslesme.Bitis.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                builder.CloseElement();

                // The address row and its link are added only when the pairing carries an address.
                if (eslesme.Adres is { } adres)
                {
                    builder.OpenElement(74, "dt");
                    builder.AddAttribute(75, "class", "col-sm-4 text-body-secondary fw-medium");
                    builder.AddContent(76, L["Lisans.Eslesme.Adres"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(77, " ");
                    builder.OpenElement(78, "dd");
                    builder.AddAttribute(79, "class", "col-sm-8 mb-0");
                    builder.OpenElement(80, "a");
                    // The address opens in a new tab, and noopener keeps the opened page from
                    // reaching this window.
                    builder.AddAttribute(81, "href", adres);
                    builder.AddAttribute(82, "target", "_blank");
                    builder.AddAttribute(83, "rel", "noopener");
                    builder.AddAttribute(84, "class", "text-break");
                    builder.AddContent(85, L["Lisans.Eslesme.Ac"].Value);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(86, "p");
            builder.AddAttribute(87, "class", "calsalor-hint mb-0");
            builder.AddContent(88, L["Lisans.Ilke"].Value);
            builder.CloseElement();

            // The extra note appears only for an invalid license that also has a note.
            if (!_d.Gecerli && _d.Not != null)
            {
                builder.OpenElement(89, "p");
                builder.AddAttribute(90, "class", "calsalor-hint mb-0 mt-1");
                builder.AddContent(91, _d.Not);
                builder.CloseElement();
            }

            // Çevrimdışı lisans bileşeni; hatası kartı bozmasın
            if (_cevrimdisi)
            {
                // The offline component is wrapped in an ErrorBoundary so an exception it throws
                // while rendering replaces only this block with a warning, not the whole card.
                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "class", "border-top mt-3 pt-3");
                builder.OpenComponent<ErrorBoundary>(94);
                builder.AddComponentParameter(95, nameof(ErrorBoundary.ChildContent), (RenderFragment)(b =>
                {
                    b.OpenComponent<CevrimdisiLisans>(96);
                    b.CloseComponent();
                }));
                // The exception argument is ignored; the same localized warning is shown for any
                // error.
                builder.AddComponentParameter(97, nameof(ErrorBoundary.ErrorContent), (RenderFragment<Exception>)(_ => b =>
                {
                    b.OpenElement(98, "div");
                    b.AddAttribute(99, "class", "alert alert-warning small mb-0");
                    b.AddContent(100, L["Lisans.CevrimdisiHata"].Value);
                    b.CloseElement();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Both conditions are needed: the parameter must allow it and CevrimdisiYuzey must be
        // registered.
        _cevrimdisi = CevrimdisiGoster && Sp.GetService<CevrimdisiYuzey>() != null;
        _olaylar = Sp.GetService<IAjanLisansOlaylari>();
        if (_olaylar != null)
            _olaylar.Degisti += Degisti;
        // The subscription is made before the first read is awaited, so a change raised during
        // loading still causes a fresh read.
        _d = await Lisans.DurumAsync();
    }

    private async Task YenileAsync()
    {
        _mesgul = true;
        // The finally block clears the busy flag even if the refresh throws; in that case _d keeps
        // its previous value.
        try { _d = await Lisans.YenileAsync(); }
        finally { _mesgul = false; }
    }

    // Lisans değişince en güncel durumu yeniden okuyup çizer.
    private void Degisti() => InvokeAsync(async () =>
    {
        // The event may fire outside the render context, so InvokeAsync moves the work onto it.
        // StateHasChanged is called explicitly because this is not a UI event callback and nothing
        // else re-renders the component.
        _d = await Lisans.DurumAsync();
        StateHasChanged();
    });

    /// <summary>
    /// Looks up the key "LisansDurum." plus the status. For example, status "X" uses
    /// "LisansDurum.X" when that resource exists and otherwise shows "X" unchanged.
    /// </summary>
    private string DurumMetni(string d)
        => L[$"LisansDurum.{d}"] is { ResourceNotFound: false } r ? r.Value : d;

    public void Dispose()
    {
        if (_olaylar != null)
            _olaylar.Degisti -= Degisti;
    }
}
