/*
 * Keeps a list of visible notifications and renders them as dismissible boxes. Show adds a message
 * on the renderer's context and, when a duration is positive, starts a delay that removes the
 * message by id. Manual close and the timer both go through Kapat, so whichever runs second finds
 * nothing to remove. Dispose cancels all pending delays through one shared token source.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Calsalor.Blazor;

/// <summary>Bildirim türü; sınıf adı <see cref="CalsalorToastCss.For"/> ile seçilir.</summary>
public enum CalsalorToastKind
{
    Info,
    Success,
    Warning,
    Error,
}

/// <summary>
/// Köşede kısa süre görünen bildirimler. Her bildirim süresi dolunca ya da kapat düğmesiyle kalkar.
/// </summary>
public class CalsalorToast : ComponentBase, IDisposable
{
    /// <summary>Kapat düğmesinin erişilebilir etiketi.</summary>
    [Parameter] public string L_Close { get; set; } = "Kapat";

    /// <summary>
    /// Only touched from the renderer's context, through InvokeAsync or event handlers.
    /// </summary>
    private readonly List<CalsalorToastMessage> _mesajlar = new();
    /// <summary>
    /// One token shared by every pending removal delay, so disposing stops them all.
    /// </summary>
    private readonly CancellationTokenSource _kapanis = new();
    /// <summary>
    /// Ids start at 1 and only increase, so SetKey and Kapat can tell messages apart even when they
    /// have the same text.
    /// </summary>
    private long _sonId;

    /// <summary>Görünen bildirimler (eskiden yeniye).</summary>
    public IReadOnlyList<CalsalorToastMessage> Mesajlar => _mesajlar;

    public void ShowSuccess(string text) => Show(text, CalsalorToastKind.Success);
    public void ShowInfo(string text) => Show(text, CalsalorToastKind.Info);
    /// <summary>
    /// Warnings stay for 6 s, against 4 s for the default.
    /// </summary>
    public void ShowWarning(string text) => Show(text, CalsalorToastKind.Warning, 6000);
    /// <summary>Hatalar daha uzun kalır; okunmadan kaybolmasın.</summary>
    public void ShowError(string text) => Show(text, CalsalorToastKind.Error, 8000);

    /// <summary>Bildirimi gösterir; <paramref name="ms"/> sonra kaldırır (0 ya da altı: kendiliğinden kalkmaz).</summary>
    public void Show(string text, CalsalorToastKind kind, int ms = 4000)
    {
        // Interlocked keeps ids unique even if Show is called from several threads. A null text
        // becomes "".
        var m = new CalsalorToastMessage(Interlocked.Increment(ref _sonId), text ?? "", kind);
        // The add and the re-render are marshalled onto the component's dispatcher and not
        // awaited, so Show returns right away.
        _ = InvokeAsync(() =>
        {
            _mesajlar.Add(m);
            StateHasChanged();
        });
        // The removal timer starts independently of the add. With ms ≤ 0 the message stays until
        // it is closed.
        if (ms > 0) _ = KaldirSonraAsync(m.Id, ms);
    }

    private async Task KaldirSonraAsync(long id, int ms)
    {
        // Dispose cancels the token, and Task.Delay then throws TaskCanceledException; the removal
        // is skipped silently.
        try { await Task.Delay(ms, _kapanis.Token); }
        catch (TaskCanceledException) { return; }
        await InvokeAsync(() => Kapat(id));
    }

    private void Kapat(long id)
    {
        // RemoveAll returns how many were removed. A second close of the same id returns 0 and
        // causes no render.
        if (_mesajlar.RemoveAll(m => m.Id == id) > 0) StateHasChanged();
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "calsalor-toast-host");
        b.AddAttribute(2, "aria-live", "polite");
        foreach (var m in _mesajlar)
        {
            b.OpenElement(3, "div");
            // Keying by Id keeps each box tied to its message as earlier ones are removed.
            b.SetKey(m.Id);
            b.AddAttribute(4, "class", "calsalor-toast " + CalsalorToastCss.For(m.Kind));
            // Errors are announced as alerts, and the others as polite status messages.
            b.AddAttribute(5, "role", m.Kind == CalsalorToastKind.Error ? "alert" : "status");
            b.OpenElement(6, "span");
            b.AddAttribute(7, "class", "calsalor-toast__metin");
            b.AddContent(8, m.Text);
            b.CloseElement();
            b.OpenElement(9, "button");
            b.AddAttribute(10, "type", "button");
            b.AddAttribute(11, "class", "btn-close");
            b.AddAttribute(12, "aria-label", L_Close);
            b.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Kapat(m.Id)));
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Cancels outstanding delays before releasing the token source.
    /// </summary>
    public void Dispose()
    {
        _kapanis.Cancel();
        _kapanis.Dispose();
    }
}
