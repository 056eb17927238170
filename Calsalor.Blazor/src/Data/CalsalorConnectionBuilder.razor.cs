/*
 * Edits a SqlConnectionParts record through text fields and check boxes. Each change builds a new
 * record with a with-expression and pushes it through Degistir, which also clears the last test
 * result. The optional test and discovery delegates are called with the current Value. Their
 * outcome or exception message is kept in fields and shown next to their buttons. A shared busy
 * flag disables those buttons while either call is running.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Calsalor.Blazor.Data;

/// <summary>
/// SQL Server bağlantı düzenleyicisi: sunucu, kimlik (Windows ya da SQL kullanıcısı), parola,
/// veritabanı (sunucudan listelenebilir), şifreleme ve bağlantı sınaması. Değer
/// <see cref="SqlConnectionParts"/> olarak iki yönlü bağlanır; sınama ve listeleme çağırana bırakılır.
/// </summary>
public class CalsalorConnectionBuilder : ComponentBase
{
    [Parameter] public SqlConnectionParts Value { get; set; } = SqlConnectionParts.Empty;
    [Parameter] public EventCallback<SqlConnectionParts> ValueChanged { get; set; }
    /// <summary>Bağlantıyı sınar; verilmezse sına düğmesi çizilmez.</summary>
    [Parameter] public Func<SqlConnectionParts, Task<CalsalorConnectionTestResult>>? TestFunc { get; set; }
    /// <summary>Sunucudaki veritabanlarını listeler; verilmezse listele düğmesi çizilmez.</summary>
    [Parameter] public Func<SqlConnectionParts, Task<IReadOnlyList<string>>>? DiscoverFunc { get; set; }
    /// <summary>Kayıtlı bir parola var; parola kutusu boş bırakılırsa o korunur.</summary>
    [Parameter] public bool PasswordMasked { get; set; }

    /// <summary>
    /// The last test outcome; reset to null on every edit so a result never describes values that
    /// have since changed.
    /// </summary>
    private CalsalorConnectionTestResult? _sonuc;
    /// <summary>
    /// Null until listing succeeds. An empty list means the server returned no databases.
    /// </summary>
    private IReadOnlyList<string>? _veritabanlari;
    private string? _listeHata;
    /// <summary>
    /// Blazor re-renders when an async handler first awaits and again when it finishes, so this
    /// flag disables the buttons only while the call is pending.
    /// </summary>
    private bool _mesgul;

    /// <summary>
    /// Value is set locally before the callback, so the next render already shows the edit even if
    /// the parent does not bind back. The database list is kept.
    /// </summary>
    private Task Degistir(SqlConnectionParts yeni)
    {
        Value = yeni;
        _sonuc = null;
        return ValueChanged.InvokeAsync(yeni);
    }

    private async Task SinaAsync()
    {
        _mesgul = true;
        // Only reachable from the test button, which is drawn only when TestFunc is set. An
        // exception becomes a failed result that carries its message.
        try { _sonuc = await TestFunc!(Value); }
        catch (Exception ex) { _sonuc = new CalsalorConnectionTestResult(false, ex.Message); }
        finally { _mesgul = false; }
    }

    private async Task ListeleAsync()
    {
        _mesgul = true;
        // Clears an earlier error. On failure the list is also set to null, so only the error
        // message shows.
        _listeHata = null;
        try { _veritabanlari = await DiscoverFunc!(Value); }
        catch (Exception ex) { _veritabanlari = null; _listeHata = ex.Message; }
        finally { _mesgul = false; }
    }

    /// <summary>
    /// Uses sequence numbers seq through seq+13. Callers space fields 20 apart, so the ranges never
    /// overlap.
    /// </summary>
    private void Alan(RenderTreeBuilder b, int seq, string etiket, string id, string? deger, string tur, Func<string, SqlConnectionParts> yaz, string? ipucu = null)
    {
        b.OpenElement(seq, "div");
        b.AddAttribute(seq + 1, "class", "calsalor-baglanti__alan");
        b.OpenElement(seq + 2, "label");
        b.AddAttribute(seq + 3, "class", "form-label");
        b.AddAttribute(seq + 4, "for", id);
        b.AddContent(seq + 5, etiket);
        b.CloseElement();
        b.OpenElement(seq + 6, "input");
        b.AddAttribute(seq + 7, "id", id);
        b.AddAttribute(seq + 8, "type", tur);
        b.AddAttribute(seq + 9, "class", "form-control");
        b.AddAttribute(seq + 10, "value", deger);
        b.AddAttribute(seq + 11, "placeholder", ipucu);
        // "new-password" discourages the browser from filling in a saved password. Other fields
        // turn autocomplete off.
        b.AddAttribute(seq + 12, "autocomplete", tur == "password" ? "new-password" : "off");
        // onchange fires when the input is committed, not on every keystroke. A null value is
        // written as "".
        b.AddAttribute(seq + 13, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Degistir(yaz(e.Value?.ToString() ?? ""))));
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Uses seq through seq+11, inside the same 20-wide spacing.
    /// </summary>
    private void Kutu(RenderTreeBuilder b, int seq, string etiket, string id, bool deger, Func<bool, SqlConnectionParts> yaz)
    {
        b.OpenElement(seq, "div");
        b.AddAttribute(seq + 1, "class", "form-check");
        b.OpenElement(seq + 2, "input");
        b.AddAttribute(seq + 3, "id", id);
        b.AddAttribute(seq + 4, "type", "checkbox");
        b.AddAttribute(seq + 5, "class", "form-check-input");
        b.AddAttribute(seq + 6, "checked", deger);
        // A checkbox change carries a bool, so anything else counts as unchecked.
        b.AddAttribute(seq + 7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Degistir(yaz(e.Value is true))));
        b.CloseElement();
        b.OpenElement(seq + 8, "label");
        b.AddAttribute(seq + 9, "class", "form-check-label");
        b.AddAttribute(seq + 10, "for", id);
        b.AddContent(seq + 11, etiket);
        b.CloseElement();
        b.CloseElement();
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // A null Value is treated as an empty record.
        var v = Value ?? SqlConnectionParts.Empty;
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "calsalor-baglanti");

        // Each writer lambda copies v, the record as it was at this render, with one property
        // replaced.
        Alan(b, 10, "Sunucu", "cb-sunucu", v.Server, "text", s => v with { Server = s }, "localhost\\SQLEXPRESS");
        Kutu(b, 30, "Windows kimlik doğrulaması", "cb-windows", v.IntegratedSecurity, x => v with { IntegratedSecurity = x });
        // User name and password are neither drawn nor editable while Windows authentication is
        // on; their stored values stay in the record.
        if (!v.IntegratedSecurity)
        {
            Alan(b, 50, "Kullanıcı", "cb-kullanici", v.UserId, "text", s => v with { UserId = s });
            Alan(b, 70, "Parola", "cb-parola", v.Password, "password", s => v with { Password = s },
                PasswordMasked ? "•••••• (kayıtlı parola korunur)" : null);
        }
        Alan(b, 90, "Veritabanı", "cb-veritabani", v.Database, "text", s => v with { Database = s });

        if (DiscoverFunc is not null)
        {
            b.OpenElement(110, "div");
            b.AddAttribute(111, "class", "calsalor-baglanti__liste");
            b.OpenElement(112, "button");
            b.AddAttribute(113, "type", "button");
            b.AddAttribute(114, "class", "btn btn-sm btn-outline-secondary");
            // Listing needs a server name and no other call in progress.
            b.AddAttribute(115, "disabled", _mesgul || string.IsNullOrWhiteSpace(v.Server));
            b.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ListeleAsync));
            b.AddContent(117, "Veritabanlarını listele");
            b.CloseElement();
            // The drop-down appears only for a non-empty list. An empty list shows "not found",
            // and a failure shows the exception message.
            if (_veritabanlari is { Count: > 0 })
            {
                b.OpenElement(118, "select");
                b.AddAttribute(119, "class", "form-select form-select-sm");
                b.AddAttribute(120, "aria-label", "Veritabanı");
                // Choosing the "—" option sets Database to "".
                b.AddAttribute(121, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Degistir(v with { Database = e.Value?.ToString() ?? "" })));
                b.OpenElement(122, "option");
                b.AddAttribute(123, "value", "");
                b.AddContent(124, "—");
                b.CloseElement();
                foreach (var ad in _veritabanlari)
                {
                    b.OpenElement(125, "option");
                    b.AddAttribute(126, "value", ad);
                    // Case-insensitive, so a typed "master" still selects "Master".
                    b.AddAttribute(127, "selected", string.Equals(ad, v.Database, StringComparison.OrdinalIgnoreCase));
                    b.AddContent(128, ad);
                    b.CloseElement();
                }
                b.CloseElement();
            }
            else if (_veritabanlari is not null || _listeHata is not null)
            {
                b.OpenElement(129, "span");
                b.AddAttribute(130, "class", "text-danger small");
                b.AddContent(131, _listeHata ?? "Veritabanı bulunamadı.");
                b.CloseElement();
            }
            b.CloseElement();
        }

        Kutu(b, 140, "Şifreli bağlantı (Encrypt)", "cb-encrypt", v.Encrypt, x => v with { Encrypt = x });
        Kutu(b, 160, "Sunucu sertifikasına güven", "cb-trust", v.TrustServerCertificate, x => v with { TrustServerCertificate = x });

        if (TestFunc is not null)
        {
            b.OpenElement(180, "div");
            b.AddAttribute(181, "class", "calsalor-baglanti__sina");
            b.OpenElement(182, "button");
            b.AddAttribute(183, "type", "button");
            b.AddAttribute(184, "class", "btn btn-sm btn-outline-primary");
            // The test button ignores whether the server is blank and stays clickable unless a
            // call is running.
            b.AddAttribute(185, "disabled", _mesgul);
            b.AddAttribute(186, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SinaAsync));
            b.AddContent(187, "Bağlantıyı sına");
            b.CloseElement();
            if (_sonuc is not null)
            {
                b.OpenElement(188, "span");
                // Green for success, red for failure; text-break wraps long error messages.
                b.AddAttribute(189, "class", (_sonuc.Ok ? "text-success" : "text-danger") + " small text-break");
                b.AddAttribute(190, "role", "status");
                b.AddContent(191, _sonuc.Message);
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }
}
