/*
 * Renders a settings card for the approval integration from the current options snapshot: two
 * selection tiles marking which mode is active, a demo notice when the Demo:Enabled setting is
 * true, a definition list of the base address, whether the two secrets are set, the fixed template
 * name and webhook path, and a test button. The button runs TestEtAsync, which calls the approval
 * client and records the result along with whether the template name is among the returned
 * templates. The next render colours that outcome. The _test, _sablonVar and _sonuc fields are the
 * only state carried between renders.
 */
using BorcTakip.App.Components.Shared;
using Erp.Onay.Istemci;
using Calsalor.Blazor.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using BorcTakip.App.Resources;

namespace BorcTakip.App.Components.Shared;

/// <summary>
/// Onay entegrasyonunun seçili modunu (iç onay ya da LogoSurec), bağlantı adresini, anahtarın ve sırrın
/// tanımlı olup olmadığını gösterir; bağlantıyı test edip şablonun varlığını denetler.
/// </summary>
public class OnayAyarKarti : ComponentBase
{
    [Inject] private IConfiguration Yapilandirma { get; set; } = default!;
    [Inject] private IErpOnayIstemcisi Istemci { get; set; } = default!;

    /// <summary>Canlı oku — anlık anlık ne bağlandığı <b>burada</b> okunabilsin diye.</summary>
    [Inject] private IOptionsMonitor<ErpOnayAyarlari> Ayarlar { get; set; } = default!;

    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;

    /// <summary>
    /// True only while a connection test is being awaited; it disables the button and swaps the
    /// plug icon for a spinner.
    /// </summary>
    private bool _test;
    /// <summary>
    /// Set from the last successful test; it keeps its previous value when a test throws, but the
    /// failure branch of the render never reads it.
    /// </summary>
    private bool _sablonVar;
    /// <summary>
    /// Null until the first test finishes, so the result span is not rendered before then.
    /// </summary>
    private OnayBaglantiTesti? _sonuc;

    /// <summary>
    /// Sequence numbers are fixed per source position and must stay unique and increasing so the
    /// diff can match frames across renders; the frames inside if blocks keep their own numbers
    /// even when they are skipped.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Reading CurrentValue once gives every row of this render the same snapshot; a later
        // configuration change appears on the next render.
        var a = Ayarlar.CurrentValue;
        var logoSurec = a.Mod == OnayModu.LogoSurec;
        // A missing key gives null, and the comparison with true turns that into false, so the
        // demo notice appears only when the value is explicitly true.
        var demoMu = Yapilandirma.GetValue<bool?>("Demo:Enabled") == true;

        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "calsalor-card ajan-kart");
        __builder.AddAttribute(2, "data-testid", "onay-ayar");
        __builder.OpenElement(3, "h3");
        __builder.AddAttribute(4, "class", "ajan-kart__baslik");
        __builder.AddMarkupContent(5, "<i class=\"bi bi-diagram-3 me-2\"></i>");
        __builder.AddContent(6, L["OnayAyar.Baslik"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\r\n    ");
        __builder.OpenElement(8, "p");
        __builder.AddAttribute(9, "class", "calsalor-hint");
        __builder.AddContent(10, L["OnayAyar.Aciklama"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\r\n\r\n    ");
        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "row g-3 mb-3");
        __builder.OpenElement(14, "div");
        __builder.AddAttribute(15, "class", "col-md-6");
        __builder.OpenElement(16, "div");
        // Exactly one of the two tiles gets the active class, decided by the same logoSurec flag
        // that places the Secili badge.
        __builder.AddAttribute(17, "class", "bt-secim " + (logoSurec ? "" : "bt-secim--aktif"));
        __builder.AddAttribute(18, "data-testid", "onay-kip-ic");
        __builder.OpenElement(19, "div");
        __builder.AddAttribute(20, "class", "d-flex align-items-center gap-2 mb-1");
        __builder.AddMarkupContent(21, "<i class=\"bi bi-person-check\"></i>");
        __builder.OpenElement(22, "b");
        __builder.AddContent(23, L["OnayAyar.Ic"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(24, "\r\n                    ");
        __builder.OpenElement(25, "span");
        __builder.AddAttribute(26, "class", "badge text-bg-success");
        __builder.AddContent(27, L["OnayAyar.Onerilen"]);
        __builder.CloseElement();
        if (!logoSurec) {
        __builder.OpenElement(28, "span");
        __builder.AddAttribute(29, "class", "badge text-bg-primary ms-auto");
        __builder.AddContent(30, L["OnayAyar.Secili"]);
        __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(31, "\r\n                ");
        __builder.OpenElement(32, "div");
        __builder.AddAttribute(33, "class", "small text-body-secondary");
        __builder.AddContent(34, L["OnayAyar.IcAciklama"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(35, "\r\n        ");
        __builder.OpenElement(36, "div");
        __builder.AddAttribute(37, "class", "col-md-6");
        __builder.OpenElement(38, "div");
        __builder.AddAttribute(39, "class", "bt-secim " + (logoSurec ? "bt-secim--aktif" : ""));
        __builder.AddAttribute(40, "data-testid", "onay-kip-logosurec");
        __builder.OpenElement(41, "div");
        __builder.AddAttribute(42, "class", "d-flex align-items-center gap-2 mb-1");
        __builder.AddMarkupContent(43, "<i class=\"bi bi-diagram-3\"></i>");
        __builder.AddMarkupContent(44, "<b>LogoSurec</b>");
        if (logoSurec) {
        __builder.OpenElement(45, "span");
        __builder.AddAttribute(46, "class", "badge text-bg-primary ms-auto");
        __builder.AddContent(47, L["OnayAyar.Secili"]);
        __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(48, "\r\n                ");
        __builder.OpenElement(49, "div");
        __builder.AddAttribute(50, "class", "small text-body-secondary");
        __builder.AddContent(51, L["OnayAyar.LogoSurecAciklama"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        if (demoMu) {
        __builder.OpenElement(52, "div");
        __builder.AddAttribute(53, "class", "alert alert-info py-2 small");
        __builder.AddMarkupContent(54, "<i class=\"bi bi-info-circle me-1\"></i>");
        __builder.AddContent(55, L["OnayAyar.Demo"]);
        __builder.CloseElement();
        }
        __builder.OpenElement(56, "dl");
        __builder.AddAttribute(57, "class", "row small mb-2");
        __builder.OpenElement(58, "dt");
        __builder.AddAttribute(59, "class", "col-5 fw-normal text-body-secondary");
        __builder.AddContent(60, L["OnayAyar.Adres"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(61, "\r\n        ");
        __builder.OpenElement(62, "dd");
        __builder.AddAttribute(63, "class", "col-7 font-monospace text-break");
        // Null, empty or whitespace-only addresses show a dash instead of an empty cell.
        __builder.AddContent(64, string.IsNullOrWhiteSpace(a.TabanAdres) ? "—" : a.TabanAdres);
        __builder.CloseElement();
        __builder.AddMarkupContent(65, "\r\n        ");
        __builder.OpenElement(66, "dt");
        __builder.AddAttribute(67, "class", "col-5 fw-normal text-body-secondary");
        __builder.AddContent(68, L["OnayAyar.Anahtar"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(69, "\r\n        ");
        __builder.OpenElement(70, "dd");
        __builder.AddAttribute(71, "class", "col-7");
        // Only whether the secret is set is shown, never its value; the key row checks UrunSirri
        // and the secret row below checks WebhookSirri.
        __builder.AddContent(72, Durum(!string.IsNullOrWhiteSpace(a.UrunSirri)));
        __builder.CloseElement();
        __builder.AddMarkupContent(73, "\r\n        ");
        __builder.OpenElement(74, "dt");
        __builder.AddAttribute(75, "class", "col-5 fw-normal text-body-secondary");
        __builder.AddContent(76, L["OnayAyar.Sir"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(77, "\r\n        ");
        __builder.OpenElement(78, "dd");
        __builder.AddAttribute(79, "class", "col-7");
        __builder.AddContent(80, Durum(!string.IsNullOrWhiteSpace(a.WebhookSirri)));
        __builder.CloseElement();
        __builder.AddMarkupContent(81, "\r\n        ");
        __builder.OpenElement(82, "dt");
        __builder.AddAttribute(83, "class", "col-5 fw-normal text-body-secondary");
        __builder.AddContent(84, L["OnayAyar.Sablon"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(85, "\r\n        ");
        __builder.OpenElement(86, "dd");
        __builder.AddAttribute(87, "class", "col-7 font-monospace");
        // This literal must match the name TestEtAsync searches for and the one passed to the
        // SablonYok message.
        __builder.AddContent(88, "dis.borctakip.kapama");
        __builder.CloseElement();
        __builder.AddMarkupContent(89, "\r\n        ");
        __builder.OpenElement(90, "dt");
        __builder.AddAttribute(91, "class", "col-5 fw-normal text-body-secondary");
        __builder.AddContent(92, L["OnayAyar.Webhook"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(93, "\r\n        ");
        __builder.AddMarkupContent(94, "<dd class=\"col-7 font-monospace text-break\">/api/onay/webhook</dd>");
        __builder.CloseElement();
        __builder.AddMarkupContent(95, "\r\n    ");
        __builder.OpenElement(96, "p");
        __builder.AddAttribute(97, "class", "calsalor-hint");
        __builder.AddContent(98, L["OnayAyar.NasilDegisir"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(99, "\r\n\r\n    ");
        __builder.OpenElement(100, "div");
        __builder.AddAttribute(101, "class", "d-flex flex-wrap align-items-center gap-2");
        __builder.OpenElement(102, "span");
        // When the integration is ready the title is null, and Blazor leaves out null attributes,
        // so the tooltip explaining why the test is unavailable appears only while the button is
        // disabled for that reason.
        __builder.AddAttribute(103, "title", a.LogoSurecHazir ? null : L["OnayAyar.TestNeden"].Value);
        __builder.OpenElement(104, "button");
        __builder.AddAttribute(105, "class", "btn btn-outline-primary");
        // Disabled when the settings are not ready or a test is already running, so a second click
        // cannot start an overlapping call.
        __builder.AddAttribute(106, "disabled", !a.LogoSurecHazir || _test);
        __builder.AddAttribute(107, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, TestEtAsync));
        __builder.AddAttribute(108, "data-testid", "onay-test");
        if (_test) {
        __builder.AddMarkupContent(109, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
        } else {
        __builder.AddMarkupContent(110, "<i class=\"bi bi-plug me-1\"></i>");
        }
        __builder.AddContent(111, L["OnayAyar.Test"]);
        __builder.CloseElement();
        __builder.CloseElement();
        // Copied into a local so the null check and the property reads below use the same
        // instance.
        var sonuc = _sonuc;
        if (sonuc is not null) {
        __builder.OpenElement(112, "span");
        // Green with a check icon only when the call succeeded and the template was found; a
        // reachable endpoint without the template still shows red.
        __builder.AddAttribute(113, "class", "small " + (sonuc.Basarili && _sablonVar ? "text-success" : "text-danger"));
        __builder.AddAttribute(114, "data-testid", "onay-test-sonuc");
        __builder.OpenElement(115, "i");
        __builder.AddAttribute(116, "class", "bi " + (sonuc.Basarili && _sablonVar ? "bi-check-circle" : "bi-exclamation-triangle") + " me-1");
        __builder.CloseElement();
        __builder.AddMarkupContent(117, "\r\n                ");
        // There are three outcomes. Success with the template shows TestTamam with the product
        // name, falling back to LogoSurec when Urun is null. Success without it shows SablonYok
        // with the template name. Failure shows the result's message unchanged.
        __builder.AddContent(118, sonuc.Basarili
                    ? (_sablonVar ? L["OnayAyar.TestTamam", sonuc.Urun ?? "LogoSurec"].Value : L["OnayAyar.SablonYok", "dis.borctakip.kapama"].Value)
                    : sonuc.Mesaj);
        __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Returns a fragment for one definition cell: a green check with the Tanimli text when true,
    /// otherwise a grey dash with Eksik.
    /// </summary>
    private RenderFragment Durum(bool tanimli) => b2 =>
    {
        if (tanimli)
        {
        b2.OpenElement(119, "span");
        b2.AddAttribute(120, "class", "text-success");
        b2.AddMarkupContent(121, "<i class=\"bi bi-check-circle me-1\"></i>");
        b2.AddContent(122, L["OnayAyar.Tanimli"]);
        b2.CloseElement();
        b2.AddMarkupContent(123, "\r\n");
        } else
        {
        b2.OpenElement(124, "span");
        b2.AddAttribute(125, "class", "text-body-secondary");
        b2.AddMarkupContent(126, "<i class=\"bi bi-dash-circle me-1\"></i>");
        b2.AddContent(127, L["OnayAyar.Eksik"]);
        b2.CloseElement();
        }
    };

    /// <summary>
    /// Runs as an event callback, so Blazor renders once when the method yields at the await,
    /// showing the spinner, and again after it completes, showing the result.
    /// </summary>
    private async Task TestEtAsync()
    {
        _test = true;
        try
        {
            // Called with a default token, so the test cannot be cancelled from this card.
            _sonuc = await Istemci.TestEtAsync(default);
            // A null template list counts as empty, and the match ignores case, so a name that
            // differs only in letter case still counts as present.
            _sablonVar = (_sonuc.Sablonlar ?? Array.Empty<string>())
                .Contains("dis.borctakip.kapama", StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // Any exception becomes a failed result carrying its message, so the card shows the
            // error text instead of the exception escaping the handler.
            _sonuc = new OnayBaglantiTesti(false, null, null, ex.Message);
        }
        finally
        {
            // Reset in finally so the button re-enables whether the call succeeded or threw.
            _test = false;
        }
    }
}
