/*
 * Lets the user browse and pick a folder on the machine running this component, inside a
 * CalsalorModal whose body and footer are built by hand in C#. When no folder is open the list
 * shows the ready drives; Ac opens a folder and lists its visible subfolders. Ust goes up a level,
 * and Git opens the path typed into the box. The fields _yol, _altlar, _giris and _hata are shared
 * by every handler and read on each render. Sec raises OnSelected and then closes. Closing keeps
 * the last folder, so reopening the picker resumes where it was.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Calsalor.Blazor;

/// <summary>
/// Sunucu tarafında klasör seçtirir; CalsalorModal üzerine kurulu
/// tam C# bileşen. Yolu kullanıcı kendisi yazar veya alt klasör listesinden seçer.
/// Metinler <see cref="Etiketler"/> kullanır.
/// </summary>
public class CalsalorFolderPicker : ComponentBase
{
    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }
    /// <summary>Pencere başlığı.</summary>
    [Parameter] public string Title { get; set; } = "";
    /// <summary>Açıldığında bu yolda başla.</summary>
    [Parameter] public string? BaslangicYolu { get; set; }
    /// <summary>Bir klasör seçilip onaylanınca verilen yolla çağrılır.</summary>
    [Parameter] public EventCallback<string> OnSelected { get; set; }
    /// <summary>Düğme/başlık metinleri (altyapı, çeviri kancası).</summary>
    [Parameter] public CalsalorFolderPickerEtiketleri? Etiketler { get; set; }
    /// <summary>Yol kutusunda gösterilen örnek yol (değiştirilebilir).</summary>
    [Parameter] public string Ornek { get; set; } = "C:\\";

    /// <summary>
    /// Falls back to the default label set when no Etiketler parameter is given.
    /// </summary>
    CalsalorFolderPickerEtiketleri E => Etiketler ?? CalsalorFolderPickerEtiketleri.Varsayilan;

    List<string> _suruculer = [];
    List<string> _altlar = [];
    /// <summary>
    /// A null value means the drive list is shown instead of a folder's contents.
    /// </summary>
    string? _yol;
    /// <summary>
    /// Text in the path box; each successful navigation overwrites it with the opened path.
    /// </summary>
    string _giris = "";
    string? _hata;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Body and Footer are passed as RenderFragment delegates, so they are drawn fresh from the
        // current fields on each render of this component.
        builder.OpenComponent<CalsalorModal>(0);
        builder.AddComponentParameter(1, "Open", Open);
        builder.AddComponentParameter(2, "Title", Title);
        builder.AddComponentParameter(3, "Width", "620px");
        builder.AddComponentParameter(4, "Height", "520px");
        builder.AddComponentParameter(5, "OnClose", EventCallback.Factory.Create(this, Kapat));
        builder.AddComponentParameter(6, "L_Close", E.Kapat);
        builder.AddAttribute(7, "Body", (RenderFragment)GovdeCiz);
        builder.AddAttribute(59, "Footer", (RenderFragment)AltCiz);
        builder.CloseComponent();
    }

    void GovdeCiz(RenderTreeBuilder b)
    {
        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "d-flex align-items-center gap-2 mb-2");

        b.OpenElement(10, "button");
        b.AddAttribute(11, "type", "button");
        b.AddAttribute(12, "class", "btn btn-sm btn-outline-secondary");
        b.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Ust));
        // The Up button is disabled while the drive list is shown, because there is no level above
        // it.
        b.AddAttribute(14, "disabled", _yol is null);
        b.AddAttribute(15, "title", E.Yukari);
        b.AddAttribute(16, "aria-label", E.Yukari);
        b.AddMarkupContent(17, "<i class=\"bi bi-arrow-90deg-up\"></i>");
        b.CloseElement();
        b.AddMarkupContent(18, "\n");

        b.OpenElement(19, "input");
        b.AddAttribute(20, "type", "text");
        b.AddAttribute(21, "class", "form-control form-control-sm font-monospace");
        b.AddAttribute(22, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, EnterGit));
        b.AddAttribute(23, "placeholder", Ornek);
        b.AddAttribute(24, "value", BindConverter.FormatValue(_giris));
        // Hand-written two-way binding. Each keystroke copies the box text into _giris, and
        // SetUpdatesAttributeName marks the value attribute as kept current by that event.
        b.AddAttribute(25, "oninput", EventCallback.Factory.CreateBinder(this, v => _giris = v!, _giris));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.AddMarkupContent(26, "\n");

        b.OpenElement(27, "button");
        b.AddAttribute(28, "type", "button");
        b.AddAttribute(29, "class", "btn btn-sm btn-outline-secondary");
        b.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Git));
        b.AddAttribute(31, "title", E.Git);
        b.AddAttribute(32, "aria-label", E.Git);
        b.AddMarkupContent(33, "<i class=\"bi bi-arrow-right\"></i>");
        b.CloseElement();
        b.CloseElement();

        if (_hata is not null)
        {
            b.OpenElement(34, "div");
            b.AddAttribute(35, "class", "alert alert-warning py-1 px-2 small mb-2");
            b.AddContent(36, _hata);
            b.CloseElement();
        }

        b.OpenElement(37, "div");
        b.AddAttribute(38, "class", "list-group list-group-flush border rounded");
        b.AddAttribute(39, "style", "max-height:330px;overflow:auto");
        if (_yol is null)
        {
            foreach (var d in _suruculer)
            {
                b.OpenElement(40, "button");
                b.AddAttribute(41, "type", "button");
                b.AddAttribute(42, "class", "list-group-item list-group-item-action d-flex align-items-center gap-2 py-1");
                // Each iteration of foreach has its own d, so each button opens its own drive
                // rather than the last one in the list.
                b.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ac(d)));
                b.AddMarkupContent(44, "<i class=\"bi bi-device-hdd text-secondary\"></i>");
                b.OpenElement(45, "span");
                b.AddAttribute(46, "class", "font-monospace");
                b.AddContent(47, d);
                b.CloseElement();
                b.CloseElement();
            }
        }
        else
        {
            foreach (var d in _altlar)
            {
                b.OpenElement(48, "button");
                b.AddAttribute(49, "type", "button");
                b.AddAttribute(50, "class", "list-group-item list-group-item-action d-flex align-items-center gap-2 py-1");
                b.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ac(d)));
                // A browser fires click before dblclick, so a double click first opens the folder
                // through Ac and then selects it through Sec.
                b.AddAttribute(52, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Sec(d)));
                b.AddMarkupContent(53, "<i class=\"bi bi-folder-fill text-warning\"></i>");
                b.OpenElement(54, "span");
                // Only the last path segment is shown; the full path stays in d for navigation.
                b.AddContent(55, Path.GetFileName(d));
                b.CloseElement();
                b.CloseElement();
            }
            if (_altlar.Count == 0)
            {
                b.OpenElement(56, "div");
                b.AddAttribute(57, "class", "list-group-item text-muted small");
                b.AddContent(58, E.Bos);
                b.CloseElement();
            }
        }
        b.CloseElement();
    }

    void AltCiz(RenderTreeBuilder b)
    {
        b.OpenElement(60, "span");
        b.AddAttribute(61, "class", "me-auto small text-muted font-monospace text-truncate");
        b.AddAttribute(62, "style", "max-width:60%");
        b.AddContent(63, _yol ?? "");
        b.CloseElement();
        b.AddMarkupContent(64, "\n");

        b.OpenElement(65, "button");
        b.AddAttribute(66, "type", "button");
        b.AddAttribute(67, "class", "btn btn-outline-secondary");
        b.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Kapat));
        b.AddContent(69, E.Vazgec);
        b.CloseElement();
        b.AddMarkupContent(70, "\n");

        b.OpenElement(71, "button");
        b.AddAttribute(72, "type", "button");
        b.AddAttribute(73, "class", "btn btn-primary");
        // The lambda reads _yol when it is clicked, not when it is rendered.
        b.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Sec(_yol)));
        b.AddAttribute(75, "disabled", _yol is null);
        b.AddMarkupContent(76, "<i class=\"bi bi-check2 me-1\"></i>");
        b.AddContent(77, E.Sec);
        b.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Nothing is loaded while the picker is closed. While it is open, the drive list is
        // rebuilt on every parameter update, and drives that are not ready are left out.
        if (!Open) return;
        _suruculer = DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => d.RootDirectory.FullName).ToList();
        // The start path is applied only when no folder is open yet, so a reopened picker keeps
        // its last folder. A start path that does not exist leaves the drive list shown.
        if (_yol is null && !string.IsNullOrWhiteSpace(BaslangicYolu) && Directory.Exists(BaslangicYolu))
            Ac(BaslangicYolu);
    }

    void Ac(string yol)
    {
        try
        {
            // ToList forces the enumeration inside the try, so errors such as a denied directory
            // are caught here. Hidden and system folders are dropped, and the rest are sorted
            // without regard to case.
            _altlar = Directory.EnumerateDirectories(yol)
                .Where(d => (new DirectoryInfo(d).Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList();
            // State changes only after the listing succeeds. On failure the previous folder and
            // list stay on screen, and the exception message is shown.
            _yol = yol; _giris = yol; _hata = null;
        }
        catch (Exception ex) { _hata = ex.Message; }
    }

    void Ust()
    {
        if (_yol is null) return;
        // GetParent returns null at a root. For example, "C:\Users" goes to "C:\", while "C:\"
        // returns to the drive list.
        var ust = Directory.GetParent(_yol);
        if (ust is null) { _yol = null; _altlar = []; _giris = ""; } // en üstte: sürücü listesine dön
        else Ac(ust.FullName);
    }

    void Git()
    {
        // The input is trimmed before it is checked and opened, so "  D:\Data " opens "D:\Data".
        // If the path is empty or not found, only the error message changes.
        if (!string.IsNullOrWhiteSpace(_giris) && Directory.Exists(_giris.Trim())) Ac(_giris.Trim());
        else _hata = E.Bulunamadi;
    }

    void EnterGit(KeyboardEventArgs e) { if (e.Key == "Enter") Git(); }

    /// <summary>
    /// The selected path is delivered before the dialog closes. Both steps are awaited in order.
    /// </summary>
    async Task Sec(string? yol)
    {
        if (yol is null) return;
        await OnSelected.InvokeAsync(yol);
        await Kapat();
    }

    /// <summary>
    /// Open is set locally so the modal hides even if the parent does not bind it. The parent is
    /// then told through OpenChanged.
    /// </summary>
    async Task Kapat() { Open = false; await OpenChanged.InvokeAsync(false); }
}
