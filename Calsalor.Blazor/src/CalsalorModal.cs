/*
 * Renders a modal dialog only while Open is true: a backdrop followed by a sibling window holding
 * a header, a body and an optional footer. Before each render, OnParametersSet merges per-instance
 * label overrides into labels resolved once from the service provider, and clears the maximized
 * state when an open dialog is closed. After the first render of an opening, OnAfterRenderAsync
 * enables the window through JS, registers a .NET reference so Escape can call EscKapat, and moves
 * focus; after a closed render it removes that registration. The backdrop, the close button and
 * Escape all end in CloseAsync, which only asks the parent to close. _wasOpen and _escKayitli make
 * setup run once per opening and removal run only after a successful registration.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Calsalor.Blazor;

public class CalsalorModal : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The component never sets Open itself; it only reports false through OpenChanged, so the
    /// dialog disappears when the parent passes Open back as false.
    /// </summary>
    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public string? Title { get; set; }
    /// <summary>Başlıkta, başlık metninin önünde gösterilen Bootstrap simge sınıfı.</summary>
    [Parameter] public string? Icon { get; set; }
    [Parameter] public RenderFragment? HeaderContent { get; set; }
    /// <summary>Gövde (uzun ad; <see cref="ChildContent"/> ile aynı işleve sahip.)</summary>
    [Parameter] public RenderFragment? Body { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public RenderFragment? Footer { get; set; }
    /// <summary>
    /// Inserted verbatim into the inline style, so any CSS length expression works; the default
    /// caps the width at 720px or 94% of the viewport width.
    /// </summary>
    [Parameter] public string Width { get; set; } = "min(720px,94vw)";
    [Parameter] public string? Height { get; set; }
    [Parameter] public string? BodyClass { get; set; }
    [Parameter] public bool CloseOnBackdrop { get; set; } = true;
    [Parameter] public bool CloseOnEsc { get; set; } = true;
    /// <summary>Büyüt/geri yükle düğmesi ve başlıkta çift tık.</summary>
    [Parameter] public bool AllowMaximize { get; set; } = true;
    /// <summary>Mobilde ekranı tam kaplar.</summary>
    [Parameter] public bool MobileFullScreen { get; set; } = true;

    [Inject] private IServiceProvider Services { get; set; } = default!;

    /// <summary>
    /// Resolved lazily on the first OnParametersSet through ??= and reused afterwards, so the
    /// service lookup happens once per component instance.
    /// </summary>
    private CalsalorDiyalogEtiketleri _diEtiket = null!;
    /// <summary>
    /// The effective labels used when rendering; they start as Varsayilan and are replaced in
    /// OnParametersSet by the resolved labels plus any L_ overrides.
    /// </summary>
    private CalsalorDiyalogEtiketleri _e = CalsalorDiyalogEtiketleri.Varsayilan;

    /// <summary>Kapat etiketini geçersiz kılar; verilmezse ortamdaki etiket kullanılır.</summary>
    [Parameter] public string? L_Close { get; set; }
    /// <summary>Büyüt etiketini geçersiz kılar.</summary>
    [Parameter] public string? L_Maximize { get; set; }
    /// <summary>Geri yükle etiketini geçersiz kılar.</summary>
    [Parameter] public string? L_Restore { get; set; }

    private const string SvgGeriYukle =
        "<svg viewBox=\"0 0 16 16\" width=\"14\" height=\"14\" aria-hidden=\"true\"><path d=\"M5.5 1.5v3a1 1 0 0 1-1 1h-3M10.5 1.5v3a1 1 0 0 0 1 1h3M5.5 14.5v-3a1 1 0 0 0-1-1h-3M10.5 14.5v-3a1 1 0 0 1 1-1h3\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\" stroke-linecap=\"round\"></path></svg>";
    private const string SvgBuyut =
        "<svg viewBox=\"0 0 16 16\" width=\"14\" height=\"14\" aria-hidden=\"true\"><path d=\"M1.5 5.5v-3a1 1 0 0 1 1-1h3M14.5 5.5v-3a1 1 0 0 0-1-1h-3M1.5 10.5v3a1 1 0 0 0 1 1h3M14.5 10.5v3a1 1 0 0 1-1 1h-3\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\" stroke-linecap=\"round\"></path></svg>";

    /// <summary>
    /// Returning early removes the backdrop, the window and all child content from the DOM, so
    /// state inside Body or ChildContent does not survive closing and reopening.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (!Open) return;

        // Arka plan
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "calsalor-mdrag-backdrop");
        // Clicking the backdrop goes through OnBackdropClick, which closes only when
        // CloseOnBackdrop is true.
        __builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBackdropClick));
        __builder.CloseElement();
        __builder.AddMarkupContent(3, "\r\n    ");

        // Pencere
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", Siniflar);
        __builder.AddAttribute(6, "style", StilKurali);
        __builder.AddAttribute(7, "role", "dialog");
        __builder.AddAttribute(8, "aria-modal", "true");
        __builder.AddAttribute(9, "aria-label", Title);
        __builder.AddAttribute(10, "tabindex", "-1");
        // Stops click events inside the window from propagating past the window element.
        __builder.AddEventStopPropagationAttribute(11, "onclick", true);
        // The captured reference is only valid after a render, which is why the JS enable and
        // focus calls are made from OnAfterRenderAsync.
        __builder.AddElementReferenceCapture(12, r => _modalRef = r);

        // Başlık
        __builder.OpenElement(13, "div");
        __builder.AddAttribute(14, "class", "calsalor-modal-head");
        __builder.AddAttribute(15, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, BaslikCiftTik));
        // HeaderContent replaces the icon and title span entirely; Title is still used as the
        // window's aria-label.
        if (HeaderContent is not null)
        {
            __builder.AddContent(16, HeaderContent);
        }
        else
        {
            __builder.OpenElement(17, "span");
            __builder.AddAttribute(18, "class", "calsalor-modal-head__title");
            if (!string.IsNullOrEmpty(Icon))
            {
                __builder.OpenElement(19, "i");
                __builder.AddAttribute(20, "class", $"bi {Icon} calsalor-modal-head__icon");
                __builder.AddAttribute(21, "aria-hidden", "true");
                __builder.CloseElement();
            }
            __builder.AddContent(22, Title);
            __builder.CloseElement();
        }

        if (AllowMaximize)
        {
            // The label names the action a click would perform: while maximized the button offers
            // Restore, otherwise Maximize.
            var etiket = _buyuk ? _e.GeriYukle : _e.Buyut;
            __builder.OpenElement(23, "button");
            __builder.AddAttribute(24, "type", "button");
            __builder.AddAttribute(25, "class", "calsalor-modal-head__max");
            __builder.AddAttribute(26, "aria-label", etiket);
            __builder.AddAttribute(27, "title", etiket);
            __builder.AddAttribute(28, "aria-pressed", _buyuk ? "true" : "false");
            __builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BuyutDegistir));
            // A fast double click on this button already toggles twice through its two click
            // events; stopping dblclick here keeps the header handler from toggling a third time.
            __builder.AddEventStopPropagationAttribute(30, "ondblclick", true);
            // The two icons use distinct sequence numbers so the renderer treats them as different
            // frames when _buyuk flips.
            if (_buyuk)
                __builder.AddMarkupContent(31, SvgGeriYukle);
            else
                __builder.AddMarkupContent(32, SvgBuyut);
            __builder.CloseElement();
        }

        __builder.OpenElement(33, "button");
        __builder.AddAttribute(34, "type", "button");
        __builder.AddAttribute(35, "class", "btn-close");
        __builder.AddAttribute(36, "aria-label", _e.Kapat);
        __builder.AddEventStopPropagationAttribute(37, "ondblclick", true);
        // The close button calls CloseAsync directly, so it closes regardless of CloseOnBackdrop
        // and CloseOnEsc.
        __builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(39, "\r\n        ");

        // Gövde
        __builder.OpenElement(40, "div");
        __builder.AddAttribute(41, "class", "calsalor-modal-body " + BodyClass);
        // Body takes precedence when both Body and ChildContent are supplied.
        __builder.AddContent(42, Body ?? ChildContent);
        __builder.CloseElement();

        // Alt bilgi
        if (Footer is not null)
        {
            __builder.OpenElement(43, "div");
            __builder.AddAttribute(44, "class", "calsalor-modal-foot");
            __builder.AddContent(45, Footer);
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        _diEtiket ??= CalsalorDiyalogEtiketleri.DiDen(Services);
        // Copies the resolved labels with a record with-expression and overrides only the labels
        // that were given; for example, L_Close "Dismiss" changes Kapat while Buyut and GeriYukle
        // keep the resolved values.
        _e = _diEtiket with
        {
            Kapat = L_Close ?? _diEtiket.Kapat,
            Buyut = L_Maximize ?? _diEtiket.Buyut,
            GeriYukle = L_Restore ?? _diEtiket.GeriYukle,
        };
        // This is the close transition. Resetting _wasOpen lets the next opening repeat the setup
        // in OnAfterRenderAsync; _escKayitli stays true, so the next render still removes the
        // Escape registration.
        if (_wasOpen && !Open)
        {
            // Kullanıcı büyütmüş pencereyi yeniden açılışta büyük açma.
            _wasOpen = false;
            _buyuk = false;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // True only on the first render after an opening, because _wasOpen is set immediately and
        // is cleared only when Open turns false.
        if (Open && !_wasOpen)
        {
            _wasOpen = true;
            await JS.InvokeVoidAsync("calsalorModal.enable", _modalRef);
            // One reference is created and reused across openings; it is disposed only in
            // DisposeAsync.
            _self ??= DotNetObjectReference.Create(this);
            // Kayıt başarısızsa _escKayitli false kalır; kapanışta ya da
            // Dispose'da hiç olmamış bir kayıt silinmeye çalışılmaz.
            try
            {
                await JS.InvokeVoidAsync("calsalorModal.registerEsc", _self);
                _escKayitli = true;
            }
            catch (JSException) { }
            // Odağı pencereye al; JS tarafı hata verirse Blazor odaklamasına düş.
            try
            {
                // The returned bool is ignored; only a JSException changes the flow, switching to
                // Blazor's own FocusAsync, whose failures are also swallowed.
                await JS.InvokeAsync<bool>("calsalorModal.odakla", _modalRef);
            }
            catch (JSException)
            {
                try { await _modalRef.FocusAsync(); } catch { }
            }
            catch { }
        }
        else if (!Open && _escKayitli)
        {
            // Runs on the first render after Open became false while a registration is still
            // recorded.
            await EscKaydiniSilAsync();
        }
    }

    // Bağlantı kopmuşsa ya da çalışma zamanı kapatılmışsa silme sessizce geçilir.
    private async Task EscKaydiniSilAsync()
    {
        // The flag is cleared before the call, so a failed removal is not retried later by another
        // render or by DisposeAsync.
        _escKayitli = false;
        if (_self is null) return;
        try { await JS.InvokeVoidAsync("calsalorModal.unregisterEsc", _self); }
        catch (JSDisconnectedException) { }
        catch (JSException) { }
        catch (ObjectDisposedException) { }
    }

    private async Task OnBackdropClick()
    {
        if (CloseOnBackdrop) await CloseAsync();
    }

    private void BuyutDegistir() { _buyuk = !_buyuk; }

    // Başlıkta çift tık büyütür/geri yükler.
    private void BaslikCiftTik()
    {
        if (AllowMaximize)
            _buyuk = !_buyuk;
    }

    /// <summary>
    /// Called from JS through the registered reference. Open is rechecked because a call can arrive
    /// after the dialog closed but before the registration was removed.
    /// </summary>
    [JSInvokable]
    public async Task EscKapat()
    {
        if (Open && CloseOnEsc) await CloseAsync();
    }

    /// <summary>
    /// Removes the Escape registration if one is still recorded, then disposes the reference so JS
    /// can no longer reach EscKapat on this instance.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_escKayitli)
            await EscKaydiniSilAsync();
        _self?.Dispose();
    }

    /// <summary>
    /// OpenChanged is raised only when bound, and OnClose is always invoked; both close paths
    /// depend on the parent passing Open as false.
    /// </summary>
    private async Task CloseAsync()
    {
        if (OpenChanged.HasDelegate) await OpenChanged.InvokeAsync(false);
        await OnClose.InvokeAsync();
    }

    /// <summary>Büyüt durumunda modal ekranı kaplar.</summary>
    private bool _buyuk;

    /// <summary>
    /// For example, when maximized with MobileFullScreen on, the result is "calsalor-modal
    /// calsalor-modal--drag calsalor-modal--max calsalor-modal--mobil-tam".
    /// </summary>
    private string Siniflar
        => "calsalor-modal calsalor-modal--drag"
           + (_buyuk ? " calsalor-modal--max" : "")
           + (MobileFullScreen ? " calsalor-modal--mobil-tam" : "");

    /// <summary>
    /// With the default Width and Height "80vh" this yields "width:min(720px,94vw);height:80vh"; a
    /// null Height leaves the height to CSS.
    /// </summary>
    private string StilKurali => Height == null
        ? $"width:{Width}" : $"width:{Width};height:{Height}";

    [Inject] private IJSRuntime JS { get; set; } = default!;

    private ElementReference _modalRef;
    /// <summary>
    /// Set after an opening's setup runs and cleared on the close transition; it stops the JS setup
    /// from repeating on every render while the dialog is open.
    /// </summary>
    private bool _wasOpen;
    private bool _escKayitli;
    private DotNetObjectReference<CalsalorModal>? _self;
}
