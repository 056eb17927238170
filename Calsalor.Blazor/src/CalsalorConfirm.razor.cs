/*
 * A yes/no modal driven by a pending TaskCompletionSource. AskAsync fills in the texts, creates
 * the source and requests a render, and the caller awaits the returned task. A backdrop click,
 * either button or a handled key all go through Cevapla, which clears the source and completes it.
 * The dialog renders only while a source is pending. After each new question, the next render
 * moves focus to Vazgeç or Evet depending on the danger flag.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Calsalor.Blazor;

/// <summary>
/// Onay penceresi: <see cref="AskAsync"/> pencereyi açar ve kullanıcı Evet/Vazgeç deyince
/// (ya da Enter/Esc, bkz. <see cref="CalsalorConfirmKlavye"/>) sonucu döndürür.
/// Tehlikeli kipte ilk odak Vazgeç'tedir ve Enter onaylamaz.
/// </summary>
public class CalsalorConfirm : ComponentBase
{
    /// <summary>Başlık verilmezse kullanılan metin.</summary>
    [Parameter] public string? L_Confirm { get; set; }
    /// <summary>Onay düğmesi metni verilmezse kullanılan metin.</summary>
    [Parameter] public string? L_Yes { get; set; }
    /// <summary>Vazgeç düğmesi metni verilmezse kullanılan metin.</summary>
    [Parameter] public string? L_Cancel { get; set; }

    [Inject] private IServiceProvider Services { get; set; } = default!;

    /// <summary>
    /// Holds the open question; null means no dialog is rendered and Acik is false.
    /// </summary>
    private TaskCompletionSource<bool>? _bekleyen;
    private string _mesaj = "", _baslik = "", _evet = "", _vazgec = "";
    private bool _tehlike;
    private bool _odakla;
    private ElementReference _evetRef, _vazgecRef;

    /// <summary>Açık bir soru var mı.</summary>
    public bool Acik => _bekleyen is not null;

    /// <summary>
    /// Soruyu gösterir; kullanıcı onaylarsa <c>true</c>. Açıkken yeni soru gelirse önceki
    /// <c>false</c> ile kapanır.
    /// </summary>
    public Task<bool> AskAsync(string message, string? title = null, string? okText = null, string? cancelText = null, bool danger = false)
    {
        var e = CalsalorDiyalogEtiketleri.DiDen(Services);
        // An older unanswered question is completed with false before it is replaced, so its
        // awaiting caller is not left waiting forever.
        _bekleyen?.TrySetResult(false);
        // RunContinuationsAsynchronously keeps the caller's code after the await from running
        // inline inside TrySetResult, that is, inside the click or key handler.
        _bekleyen = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _mesaj = message ?? "";
        _tehlike = danger;
        // Each text falls back in order: the argument, then the component parameter, then the
        // label set. The title and the Evet text also vary with danger.
        _baslik = title ?? L_Confirm ?? e.OnayBasligi(danger);
        _evet = okText ?? L_Yes ?? e.EvetMetni(danger);
        _vazgec = cancelText ?? L_Cancel ?? e.Vazgec;
        _odakla = true;
        var gorev = _bekleyen.Task;
        // The render goes through InvokeAsync so AskAsync can be called from outside the
        // renderer's context. It is not awaited, and the task is returned at once.
        _ = InvokeAsync(StateHasChanged);
        return gorev;
    }

    private void Cevapla(bool cevap)
    {
        // The field is cleared before the source is completed, so code after the await already
        // sees Acik as false. A second click then finds nothing left to complete.
        var b = _bekleyen;
        _bekleyen = null;
        b?.TrySetResult(cevap);
    }

    private void Tus(KeyboardEventArgs e)
    {
        // TusCevabi yields null for keys it does not handle, and those keys leave the dialog open.
        if (CalsalorConfirmKlavye.TusCevabi(e.Key, _tehlike) is bool cevap) Cevapla(cevap);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus moves only once per question; the flag is cleared before the await, so later
        // renders skip this step.
        if (!_odakla || _bekleyen is null) return;
        _odakla = false;
        // Exceptions from FocusAsync are ignored, and the dialog stays usable without initial
        // focus.
        try { await (CalsalorConfirmKlavye.IlkOdakVazgec(_tehlike) ? _vazgecRef : _evetRef).FocusAsync(); }
        catch { }
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (_bekleyen is null) return;
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "calsalor-mdrag-backdrop");
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cevapla(false)));
        b.CloseElement();

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "calsalor-modal calsalor-confirm" + (_tehlike ? " calsalor-confirm--danger" : ""));
        b.AddAttribute(5, "role", "alertdialog");
        b.AddAttribute(6, "aria-modal", "true");
        b.AddAttribute(7, "aria-label", _baslik);
        b.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Tus));

        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "calsalor-modal-head");
        b.OpenElement(11, "span");
        b.AddAttribute(12, "class", "calsalor-modal-head__title");
        b.AddContent(13, _baslik);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(14, "div");
        b.AddAttribute(15, "class", "calsalor-modal-body calsalor-confirm__mesaj");
        b.AddContent(16, _mesaj);
        b.CloseElement();

        b.OpenElement(17, "div");
        b.AddAttribute(18, "class", "calsalor-modal-foot");
        b.OpenElement(19, "button");
        b.AddAttribute(20, "type", "button");
        b.AddAttribute(21, "class", "btn btn-outline-secondary");
        b.AddAttribute(22, "data-calsalor-vazgec");
        b.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cevapla(false)));
        b.AddElementReferenceCapture(24, r => _vazgecRef = r);
        b.AddContent(25, _vazgec);
        b.CloseElement();
        b.OpenElement(26, "button");
        b.AddAttribute(27, "type", "button");
        b.AddAttribute(28, "class", _tehlike ? "btn btn-danger" : "btn btn-primary");
        b.AddAttribute(29, "data-calsalor-evet");
        b.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cevapla(true)));
        b.AddElementReferenceCapture(31, r => _evetRef = r);
        b.AddContent(32, _evet);
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }
}
