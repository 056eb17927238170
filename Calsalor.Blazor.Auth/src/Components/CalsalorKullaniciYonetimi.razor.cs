/*
 * Renders an admin screen that lists user records from the injected store in a grid and lets the
 * operator create, edit, copy, reset the password of, unlock and delete them. On initialization it
 * reads the signed-in name from the cascaded authentication state, builds the column set once and
 * loads the list. Each successful save, reset, unlock or delete through the identity service is
 * followed by a reload of the whole list. BuildRenderTree writes the render tree by hand: the
 * grid, an edit dialog bound to the working object in _form plus its text-field mirrors, a
 * password-reset dialog, and confirm and toast components captured by reference. The two dialogs
 * share the _hata message and the _mesgul busy flag, so each dialog opener clears the message
 * before showing its dialog.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Calsalor.Blazor.Auth.Components;

/// <summary>
/// Hazır kullanıcı yönetimi bileşeni: bir <see cref="CalsalorGrid{TItem}"/> ızgarası, iki
/// <see cref="CalsalorModal"/> diyaloğu (kullanıcı / parola sıfırla) ve bir onay diyaloğu.
/// </summary>
/// <example><![CDATA[
/// <CalsalorKullaniciYonetimi Kaynaklar="kaynaklar" />
/// ]]></example>
public class CalsalorKullaniciYonetimi : ComponentBase
{
    /// <summary>
    /// Örneklere atanabilir kaynaklar. Boşsa kaynak alanları gizlenir.
    /// </summary>
    [Parameter] public IReadOnlyList<CalsalorKaynak>? Kaynaklar { get; set; }

    /// <summary>
    /// Kaynak alanının ve ızgara kolonunun etiketi. Verilmezse varsayılan kaynak etiketi kullanılır.
    /// </summary>
    [Parameter] public string? KaynakBasligi { get; set; }

    /// <summary>
    /// Injected options supply the configured role list, the role name that the code treats as the
    /// administrator role, and the minimum password length shown in the hint texts.
    /// </summary>
    [Inject] private CalsalorKimlikSecenekleri Secenekler { get; set; } = default!;
    /// <summary>
    /// The store is only read here, through ListeleAsync; every write goes through Servis instead.
    /// </summary>
    [Inject] private ICalsalorKullaniciDeposu Depo { get; set; } = default!;
    [Inject] private CalsalorKimlikServisi Servis { get; set; } = default!;

    /// <summary>
    /// Optional cascade. When no authentication state is cascaded, _ben stays empty, so BenMi
    /// matches only a user whose name is empty.
    /// </summary>
    [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }

    /// <summary>
    /// Always kept sorted by user name, ordinal and case-insensitive; YukleAsync replaces the
    /// reference rather than mutating it, and the grid receives the new list on the next render.
    /// </summary>
    private List<CalsalorKullanici> _liste = new();
    /// <summary>
    /// Filled once by KolonlariKur during initialization; later changes to Kaynaklar or
    /// KaynakBasligi do not add, remove or retitle columns.
    /// </summary>
    private List<CalsalorColumn<CalsalorKullanici>> _kolonlar = new();
    /// <summary>
    /// Name of the signed-in user. It disables the delete button on that user's own row and is
    /// passed to every service call as the acting user.
    /// </summary>
    private string _ben = string.Empty;

    // Düzenleme diyaloğu.
    private CalsalorConfirm? _onay;
    /// <summary>
    /// Both _onay and _toast are set by reference capture during the first render, so they are null
    /// until then; callers test them with null checks or null-conditional calls.
    /// </summary>
    private CalsalorToast? _toast;
    /// <summary>
    /// _mesgul is shared by the save and reset buttons and disables both while a service call is
    /// awaited.
    /// </summary>
    private bool _duzenleAcik, _yeniMi, _mesgul;
    /// <summary>
    /// Null until Yeni, Duzenle or Kopyala first runs; the dialog body checks for null before
    /// reading it.
    /// </summary>
    private CalsalorKullanici _form = default!;
    private string _modalBaslik = string.Empty;
    /// <summary>
    /// _hataAlan is one of "ad", "rol" or "parola" and chooses which control gets the is-invalid
    /// class; null highlights nothing.
    /// </summary>
    private string? _hata, _hataAlan;
    /// <summary>
    /// Text mirror of _form.Gruplar, joined with ", " in FormAc and split back on commas in
    /// KaydetAsync.
    /// </summary>
    private string _gruplar = string.Empty;
    /// <summary>
    /// Sent to the service only when the form is in new-user mode.
    /// </summary>
    private string _ilkParola = string.Empty;
    /// <summary>
    /// Filter text for the resource checkboxes; reset to empty each time the edit dialog opens.
    /// </summary>
    private string _kaynakAra = string.Empty;

    // Parola sıfırlama diyaloğu.
    private bool _sifirlaAcik;
    /// <summary>
    /// Name of the user whose password is being reset, set by SifirlaAc before the dialog opens.
    /// </summary>
    private string? _sifirlaHedef;
    private string _sifirlaParola = string.Empty;
    /// <summary>
    /// Starts true and is set back to true each time the reset dialog opens.
    /// </summary>
    private bool _sifirlaDegismeli = true;

    /// <summary>
    /// Sequence numbers must stay constant for each source position and distinct within one
    /// builder, because Blazor's diff pairs old and new frames by them. Numbers inside a foreach
    /// repeat on every pass, which is the usual Blazor pattern for loops. Adding or moving elements
    /// means choosing unused numbers rather than renumbering existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Izgara.
        b.OpenElement(0, "div"); b.AddAttribute(1, "class", "calsalor-kullanici");
        // Grid parameters are passed by name as strings, so a renamed grid parameter is only
        // caught at run time, not at compile time.
        b.OpenComponent<CalsalorGrid<CalsalorKullanici>>(2);
        b.AddComponentParameter(3, "Items", _liste);
        b.AddComponentParameter(4, "Columns", _kolonlar);
        b.AddComponentParameter(5, "GridKey", "calsalor-kullanicilar");
        b.AddComponentParameter(6, "Title2", CalsalorKimlikMetinleri.Al("y_Baslik"));
        b.AddComponentParameter(7, "SearchPlaceholder", CalsalorKimlikMetinleri.Al("y_Ara"));
        b.AddComponentParameter(8, "EmptyText", CalsalorKimlikMetinleri.Al("y_Bos"));
        b.AddComponentParameter(9, "EnableGrouping", true);
        b.AddComponentParameter(10, "EnableExport", true);
        // A row click opens the edit dialog for that row; the action buttons in the last column
        // stop propagation so their clicks do not also trigger this.
        b.AddComponentParameter(11, "OnRowClick", EventCallback.Factory.Create<CalsalorKullanici>(this, Duzenle));
        // ToolbarExtra is passed with AddAttribute as a RenderFragment lambda, so it is rebuilt on
        // every render and always reflects the current _liste.
        b.AddAttribute(12, "ToolbarExtra", (RenderFragment)(b2 =>
        {
            b2.OpenElement(13, "span"); b2.AddAttribute(14, "class", "calsalor-kullanici__ozet");
            // Counts only users that are active and hold the configured administrator role; for
            // example, three active admins and one inactive admin give 3.
            b2.AddContent(15, CalsalorKimlikMetinleri.Bicim("y_Toplam", _liste.Count(x => x.AktifMi && x.RolVarMi(Secenekler.YoneticiRolu))));
            b2.CloseElement();
            b2.AddMarkupContent(16, "\n            ");
            // Every button gets type="button" so that a surrounding form, if any, is never
            // submitted by these clicks.
            b2.OpenElement(17, "button"); b2.AddAttribute(18, "type", "button"); b2.AddAttribute(19, "class", "btn btn-primary btn-sm"); b2.AddAttribute(20, "data-eylem", "kullanici-yeni"); b2.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Yeni));
            b2.AddMarkupContent(22, "<i class=\"bi bi-person-plus\"></i> "); b2.AddContent(23, CalsalorKimlikMetinleri.Al("y_Yeni")); b2.CloseElement();
        }));
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(24, "\n\n");

        // Kullanıcı diyaloğu.
        b.OpenComponent<CalsalorModal>(25);
        b.AddComponentParameter(26, "Open", _duzenleAcik);
        // The dialog's own close action and the footer cancel button both end in Kapat, which only
        // hides the dialog; edits in _form are left as they are until the next FormAc replaces it.
        b.AddComponentParameter(27, "OnClose", EventCallback.Factory.Create(this, Kapat));
        b.AddComponentParameter(28, "Title", _modalBaslik);
        b.AddComponentParameter(29, "Icon", "bi-person-gear");
        b.AddComponentParameter(30, "Width", "min(640px,94vw)");
        b.AddAttribute(31, "Body", (RenderFragment)(b2 =>
        {
            // Before any dialog opener has run, _form is still null, so the body renders nothing.
            if (_form is null)
            {
                return;
            }
            b2.OpenElement(32, "div");
            b2.OpenElement(33, "div"); b2.AddAttribute(34, "class", "row g-3");

            b2.OpenElement(35, "div"); b2.AddAttribute(36, "class", "col-sm-6");
            b2.OpenElement(37, "label"); b2.AddAttribute(38, "class", "form-label"); b2.AddAttribute(39, "for", "kk-ad"); b2.AddContent(40, CalsalorKimlikMetinleri.Al("KullaniciAdi")); b2.CloseElement();
            b2.AddMarkupContent(41, "\n                        ");
            // The user name can be typed only in new-user mode, which includes copies; when
            // editing an existing user the input is read-only.
            b2.OpenElement(42, "input"); b2.AddAttribute(43, "id", "kk-ad"); b2.AddAttribute(44, "class", "form-control " + (_hataAlan == "ad" ? "is-invalid" : null)); b2.AddAttribute(45, "readonly", !_yeniMi); b2.AddAttribute(46, "autocomplete", "off"); b2.AddAttribute(47, "spellcheck", "false"); b2.AddAttribute(48, "data-testid", "kk-ad");
            // CreateBinder plus SetUpdatesAttributeName is the hand-written form of @bind: the
            // value attribute is formatted from the model, and the change event writes the new
            // text back when the input commits, not on every keystroke.
            b2.AddAttribute(49, "value", BindConverter.FormatValue(_form.KullaniciAdi)); b2.AddAttribute(50, "onchange", EventCallback.Factory.CreateBinder(this, v => _form.KullaniciAdi = v, _form.KullaniciAdi)); b2.SetUpdatesAttributeName("value"); b2.CloseElement();
            b2.CloseElement();
            b2.AddMarkupContent(51, "\n                    ");

            b2.OpenElement(52, "div"); b2.AddAttribute(53, "class", "col-sm-6");
            b2.OpenElement(54, "label"); b2.AddAttribute(55, "class", "form-label"); b2.AddAttribute(56, "for", "kk-adsoyad"); b2.AddContent(57, CalsalorKimlikMetinleri.Al("y_AdSoyad")); b2.CloseElement();
            b2.AddMarkupContent(58, "\n                        ");
            b2.OpenElement(59, "input"); b2.AddAttribute(60, "id", "kk-adsoyad"); b2.AddAttribute(61, "class", "form-control"); b2.AddAttribute(62, "autocomplete", "off");
            b2.AddAttribute(63, "value", BindConverter.FormatValue(_form.AdSoyad)); b2.AddAttribute(64, "onchange", EventCallback.Factory.CreateBinder(this, v => _form.AdSoyad = v, _form.AdSoyad)); b2.SetUpdatesAttributeName("value"); b2.CloseElement();
            b2.CloseElement();
            b2.AddMarkupContent(65, "\n                    ");

            b2.OpenElement(66, "div"); b2.AddAttribute(67, "class", "col-sm-6");
            b2.OpenElement(68, "label"); b2.AddAttribute(69, "class", "form-label"); b2.AddAttribute(70, "for", "kk-eposta"); b2.AddContent(71, CalsalorKimlikMetinleri.Al("y_Eposta")); b2.CloseElement();
            b2.AddMarkupContent(72, "\n                        ");
            b2.OpenElement(73, "input"); b2.AddAttribute(74, "id", "kk-eposta"); b2.AddAttribute(75, "type", "email"); b2.AddAttribute(76, "class", "form-control"); b2.AddAttribute(77, "autocomplete", "off"); b2.AddAttribute(78, "data-testid", "kk-eposta");
            b2.AddAttribute(79, "value", BindConverter.FormatValue(_form.Eposta)); b2.AddAttribute(80, "onchange", EventCallback.Factory.CreateBinder(this, v => _form.Eposta = v, _form.Eposta)); b2.SetUpdatesAttributeName("value"); b2.CloseElement();
            b2.AddMarkupContent(81, "\n                        ");
            b2.OpenElement(82, "div"); b2.AddAttribute(83, "class", "form-text"); b2.AddContent(84, CalsalorKimlikMetinleri.Al("y_EpostaIpucu")); b2.CloseElement();
            b2.CloseElement();
            b2.AddMarkupContent(85, "\n                    ");

            b2.OpenElement(86, "div"); b2.AddAttribute(87, "class", "col-sm-6");
            b2.OpenElement(88, "label"); b2.AddAttribute(89, "class", "form-label"); b2.AddAttribute(90, "for", "kk-telefon"); b2.AddContent(91, CalsalorKimlikMetinleri.Al("y_Telefon")); b2.CloseElement();
            b2.AddMarkupContent(92, "\n                        ");
            b2.OpenElement(93, "input"); b2.AddAttribute(94, "id", "kk-telefon"); b2.AddAttribute(95, "type", "tel"); b2.AddAttribute(96, "inputmode", "tel"); b2.AddAttribute(97, "class", "form-control"); b2.AddAttribute(98, "autocomplete", "off"); b2.AddAttribute(99, "data-testid", "kk-telefon");
            b2.AddAttribute(100, "value", BindConverter.FormatValue(_form.Telefon)); b2.AddAttribute(101, "onchange", EventCallback.Factory.CreateBinder(this, v => _form.Telefon = v, _form.Telefon)); b2.SetUpdatesAttributeName("value"); b2.CloseElement();
            b2.AddMarkupContent(102, "\n                        ");
            b2.OpenElement(103, "div"); b2.AddAttribute(104, "class", "form-text"); b2.AddContent(105, CalsalorKimlikMetinleri.Al("y_TelefonIpucu")); b2.CloseElement();
            b2.CloseElement();

            // The initial password block exists only in new-user mode; edits change passwords
            // through the reset dialog.
            if (_yeniMi)
            {
                b2.OpenElement(106, "div"); b2.AddAttribute(107, "class", "col-12");
                b2.OpenElement(108, "label"); b2.AddAttribute(109, "class", "form-label"); b2.AddAttribute(110, "for", "kk-parola"); b2.AddContent(111, CalsalorKimlikMetinleri.Al("y_IlkParola")); b2.CloseElement();
                b2.AddMarkupContent(112, "\n                            ");
                b2.OpenElement(113, "div"); b2.AddAttribute(114, "class", "input-group");
                b2.OpenElement(115, "input"); b2.AddAttribute(116, "id", "kk-parola"); b2.AddAttribute(117, "class", "form-control font-monospace " + (_hataAlan == "parola" ? "is-invalid" : null)); b2.AddAttribute(118, "autocomplete", "new-password"); b2.AddAttribute(119, "data-testid", "kk-parola");
                b2.AddAttribute(120, "value", BindConverter.FormatValue(_ilkParola)); b2.AddAttribute(121, "onchange", EventCallback.Factory.CreateBinder(this, v => _ilkParola = v, _ilkParola)); b2.SetUpdatesAttributeName("value"); b2.CloseElement();
                b2.AddMarkupContent(122, "\n                                ");
                // The generate button overwrites whatever was typed with a fresh value from the
                // service's static generator.
                b2.OpenElement(123, "button"); b2.AddAttribute(124, "type", "button"); b2.AddAttribute(125, "class", "btn btn-outline-secondary"); b2.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _ilkParola = CalsalorKimlikServisi.GeciciParolaUret(14)));
                b2.AddMarkupContent(127, "<i class=\"bi bi-magic\"></i> "); b2.AddContent(128, CalsalorKimlikMetinleri.Al("y_Uret")); b2.CloseElement();
                b2.CloseElement();
                b2.AddMarkupContent(129, "\n                            ");
                // Shows the password rule text built from the configured minimum length, the same
                // text the reset dialog shows.
                b2.OpenElement(130, "div"); b2.AddAttribute(131, "class", "form-text"); b2.AddContent(132, CalsalorKimlikMetinleri.Al("y_IlkParolaIpucu")); b2.AddContent(133, " "); b2.AddContent(134, CalsalorKimlikMetinleri.Bicim("ParolaKurallari", Secenekler.ParolaEnAzUzunluk)); b2.CloseElement();
                b2.CloseElement();
            }

            b2.OpenElement(135, "div"); b2.AddAttribute(136, "class", "col-sm-6");
            b2.OpenElement(137, "div"); b2.AddAttribute(138, "class", "form-label"); b2.AddContent(139, CalsalorKimlikMetinleri.Al("y_Roller")); b2.CloseElement();
            b2.AddMarkupContent(140, "\n                        ");
            // The role group gets the invalid highlight when KaydetAsync rejects a save that has
            // no roles.
            b2.OpenElement(141, "div"); b2.AddAttribute(142, "class", "calsalor-kullanici__secimler " + (_hataAlan == "rol" ? "is-invalid" : null));
            // One checkbox per configured role; each is checked when RolVarMi reports the form
            // holds it.
            foreach (var rol in Secenekler.Roller)
            {
                b2.OpenElement(143, "label"); b2.AddAttribute(144, "class", "calsalor-kullanici__cip");
                // A checkbox change event carries a bool in Value, which is cast and passed to
                // RolDegis together with the role captured by this loop pass.
                b2.OpenElement(145, "input"); b2.AddAttribute(146, "type", "checkbox"); b2.AddAttribute(147, "checked", _form.RolVarMi(rol)); b2.AddAttribute(148, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => RolDegis(rol, (bool)e.Value!))); b2.CloseElement();
                b2.AddMarkupContent(149, "\n                                    ");
                b2.OpenElement(150, "span"); b2.AddContent(151, rol); b2.CloseElement();
                b2.CloseElement();
            }
            b2.CloseElement();
            b2.CloseElement();
            b2.AddMarkupContent(152, "\n                    ");

            b2.OpenElement(153, "div"); b2.AddAttribute(154, "class", "col-sm-6");
            b2.OpenElement(155, "label"); b2.AddAttribute(156, "class", "form-label"); b2.AddAttribute(157, "for", "kk-grup"); b2.AddContent(158, CalsalorKimlikMetinleri.Al("y_Gruplar")); b2.CloseElement();
            b2.AddMarkupContent(159, "\n                        ");
            b2.OpenElement(160, "input"); b2.AddAttribute(161, "id", "kk-grup"); b2.AddAttribute(162, "class", "form-control"); b2.AddAttribute(163, "autocomplete", "off");
            b2.AddAttribute(164, "value", BindConverter.FormatValue(_gruplar)); b2.AddAttribute(165, "onchange", EventCallback.Factory.CreateBinder(this, v => _gruplar = v, _gruplar)); b2.SetUpdatesAttributeName("value"); b2.CloseElement();
            b2.AddMarkupContent(166, "\n                        ");
            b2.OpenElement(167, "div"); b2.AddAttribute(168, "class", "form-text"); b2.AddContent(169, CalsalorKimlikMetinleri.Al("y_GruplarIpucu")); b2.CloseElement();
            b2.CloseElement();

            // The whole resource section is hidden when Kaynaklar is null or empty.
            if (Kaynaklar is { Count: > 0 })
            {
                b2.OpenElement(170, "div"); b2.AddAttribute(171, "class", "col-12");
                b2.OpenElement(172, "div"); b2.AddAttribute(173, "class", "d-flex align-items-center justify-content-between gap-2 mb-2");
                // A caller-supplied KaynakBasligi takes precedence over the default label, both
                // here and in the grid column header.
                b2.OpenElement(174, "span"); b2.AddAttribute(175, "class", "form-label mb-0"); b2.AddContent(176, KaynakBasligi ?? CalsalorKimlikMetinleri.Al("y_Kaynaklar")); b2.CloseElement();
                // Select-all and clear are offered only for users without the administrator role;
                // for admins a note is shown instead of the checkbox list.
                if (!_form.RolVarMi(Secenekler.YoneticiRolu))
                {
                    b2.OpenElement(177, "span"); b2.AddAttribute(178, "class", "d-flex gap-2");
                    b2.OpenElement(179, "button"); b2.AddAttribute(180, "type", "button"); b2.AddAttribute(181, "class", "btn btn-link btn-sm p-0"); b2.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TumKaynaklar)); b2.AddContent(183, CalsalorKimlikMetinleri.Al("y_TumunuSec")); b2.CloseElement();
                    b2.AddMarkupContent(184, "\n                                        ");
                    // Clear empties the form's resource list in place; nothing is saved until the
                    // save button is pressed.
                    b2.OpenElement(185, "button"); b2.AddAttribute(186, "type", "button"); b2.AddAttribute(187, "class", "btn btn-link btn-sm p-0"); b2.AddAttribute(188, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _form.Kaynaklar.Clear())); b2.AddContent(189, CalsalorKimlikMetinleri.Al("y_Temizle")); b2.CloseElement();
                    b2.CloseElement();
                }
                b2.CloseElement();
                if (_form.RolVarMi(Secenekler.YoneticiRolu))
                {
                    b2.OpenElement(190, "div"); b2.AddAttribute(191, "class", "calsalor-kullanici__not");
                    b2.AddMarkupContent(192, "<i class=\"bi bi-shield-check\"></i> "); b2.AddContent(193, CalsalorKimlikMetinleri.Al("y_KaynaklarYonetici")); b2.CloseElement();
                }
                else
                {
                    // The filter box appears only when there are more than 8 resources: 9 show it,
                    // 8 do not.
                    if (Kaynaklar.Count > 8)
                    {
                        b2.OpenElement(194, "input"); b2.AddAttribute(195, "class", "form-control form-control-sm mb-2"); b2.AddAttribute(196, "placeholder", CalsalorKimlikMetinleri.Al("y_KaynakAra"));
                        // Bound to oninput rather than onchange, so GorunenKaynaklar filters the
                        // list on every keystroke.
                        b2.AddAttribute(197, "value", BindConverter.FormatValue(_kaynakAra)); b2.AddAttribute(198, "oninput", EventCallback.Factory.CreateBinder(this, v => _kaynakAra = v, _kaynakAra)); b2.SetUpdatesAttributeName("value"); b2.CloseElement();
                    }
                    b2.OpenElement(199, "div"); b2.AddAttribute(200, "class", "calsalor-kullanici__kaynaklar"); b2.AddAttribute(201, "data-testid", "kk-kaynaklar");
                    foreach (var k in GorunenKaynaklar)
                    {
                        b2.OpenElement(202, "label"); b2.AddAttribute(203, "class", "calsalor-kullanici__kaynak");
                        // The checked state uses a case-insensitive match on the id, the same
                        // comparison that KaynakDegis uses when removing entries.
                        b2.OpenElement(204, "input"); b2.AddAttribute(205, "type", "checkbox"); b2.AddAttribute(206, "checked", _form.Kaynaklar.Contains(k.Id, StringComparer.OrdinalIgnoreCase)); b2.AddAttribute(207, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => KaynakDegis(k.Id, (bool)e.Value!))); b2.CloseElement();
                        b2.AddMarkupContent(208, "\n                                            ");
                        b2.OpenElement(209, "span"); b2.AddAttribute(210, "class", "calsalor-kullanici__kaynak-ad"); b2.AddContent(211, k.Ad); b2.CloseElement();
                        // A description line is rendered only when it holds non-whitespace text.
                        if (!string.IsNullOrWhiteSpace(k.Aciklama))
                        {
                            b2.OpenElement(212, "span"); b2.AddAttribute(213, "class", "calsalor-kullanici__kaynak-aciklama"); b2.AddContent(214, k.Aciklama); b2.CloseElement();
                        }
                        b2.CloseElement();
                    }
                    b2.CloseElement();
                }
                b2.CloseElement();
            }

            b2.OpenElement(215, "div"); b2.AddAttribute(216, "class", "col-12");
            b2.OpenElement(217, "div"); b2.AddAttribute(218, "class", "form-check form-switch");
            b2.OpenElement(219, "input"); b2.AddAttribute(220, "class", "form-check-input"); b2.AddAttribute(221, "type", "checkbox"); b2.AddAttribute(222, "role", "switch"); b2.AddAttribute(223, "id", "kk-aktif");
            // Checkbox binding uses the checked attribute in place of value; the binder converts
            // the posted value to bool for AktifMi.
            b2.AddAttribute(224, "checked", BindConverter.FormatValue(_form.AktifMi)); b2.AddAttribute(225, "onchange", EventCallback.Factory.CreateBinder(this, v => _form.AktifMi = v, _form.AktifMi)); b2.SetUpdatesAttributeName("checked"); b2.CloseElement();
            b2.AddMarkupContent(226, "\n                            ");
            b2.OpenElement(227, "label"); b2.AddAttribute(228, "class", "form-check-label"); b2.AddAttribute(229, "for", "kk-aktif"); b2.AddContent(230, CalsalorKimlikMetinleri.Al("y_Aktif")); b2.CloseElement();
            b2.CloseElement();
            b2.AddMarkupContent(231, "\n                        ");
            b2.OpenElement(232, "div"); b2.AddAttribute(233, "class", "form-text"); b2.AddContent(234, CalsalorKimlikMetinleri.Al("y_AktifIpucu")); b2.CloseElement();
            b2.CloseElement();
            b2.CloseElement();

            // This message field is shared with the reset dialog; each opener clears it, so a
            // message from one dialog does not carry over into the other.
            if (_hata != null)
            {
                b2.OpenElement(235, "div"); b2.AddAttribute(236, "class", "alert alert-danger mt-3 mb-0 py-2"); b2.AddAttribute(237, "role", "alert"); b2.AddContent(238, _hata); b2.CloseElement();
            }
            b2.CloseElement();
        }));
        b.AddAttribute(239, "Footer", (RenderFragment)(b2 =>
        {
            b2.OpenElement(240, "button"); b2.AddAttribute(241, "type", "button"); b2.AddAttribute(242, "class", "btn btn-outline-secondary"); b2.AddAttribute(243, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Kapat)); b2.AddContent(244, CalsalorKimlikMetinleri.Al("y_Vazgec")); b2.CloseElement();
            b2.AddMarkupContent(245, "\n        ");
            // Disabled while a save or reset is in flight, which prevents a second submit during
            // the await.
            b2.OpenElement(246, "button"); b2.AddAttribute(247, "type", "button"); b2.AddAttribute(248, "class", "btn btn-primary"); b2.AddAttribute(249, "data-eylem", "kullanici-kaydet"); b2.AddAttribute(250, "disabled", _mesgul); b2.AddAttribute(251, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KaydetAsync));
            b2.AddMarkupContent(252, "<i class=\"bi bi-check2\"></i> "); b2.AddContent(253, CalsalorKimlikMetinleri.Al("y_Kaydet")); b2.CloseElement();
        }));
        b.CloseComponent();
        b.AddMarkupContent(254, "\n\n");

        // Parola sıfırlama diyaloğu.
        b.OpenComponent<CalsalorModal>(255);
        b.AddComponentParameter(256, "Open", _sifirlaAcik);
        // Closing the reset dialog only clears the flag; the target name and password stay until
        // SifirlaAc sets them again.
        b.AddComponentParameter(257, "OnClose", EventCallback.Factory.Create(this, () => _sifirlaAcik = false));
        // Falls back to an empty name before any reset target has been chosen.
        b.AddComponentParameter(258, "Title", CalsalorKimlikMetinleri.Bicim("y_SifirlaBaslik", _sifirlaHedef ?? string.Empty));
        b.AddComponentParameter(259, "Icon", "bi-key");
        b.AddComponentParameter(260, "Width", "min(480px,94vw)");
        b.AddAttribute(261, "Body", (RenderFragment)(b2 =>
        {
            b2.OpenElement(262, "p"); b2.AddAttribute(263, "class", "text-body-secondary small"); b2.AddContent(264, CalsalorKimlikMetinleri.Al("y_SifirlaAciklama")); b2.CloseElement();
            b2.AddMarkupContent(265, "\n        ");
            b2.OpenElement(266, "label"); b2.AddAttribute(267, "class", "form-label"); b2.AddAttribute(268, "for", "kk-yeni"); b2.AddContent(269, CalsalorKimlikMetinleri.Al("y_YeniParola")); b2.CloseElement();
            b2.AddMarkupContent(270, "\n        ");
            b2.OpenElement(271, "div"); b2.AddAttribute(272, "class", "input-group");
            b2.OpenElement(273, "input"); b2.AddAttribute(274, "id", "kk-yeni"); b2.AddAttribute(275, "class", "form-control font-monospace"); b2.AddAttribute(276, "autocomplete", "new-password"); b2.AddAttribute(277, "data-testid", "kk-yeni-parola");
            b2.AddAttribute(278, "value", BindConverter.FormatValue(_sifirlaParola)); b2.AddAttribute(279, "onchange", EventCallback.Factory.CreateBinder(this, v => _sifirlaParola = v, _sifirlaParola)); b2.SetUpdatesAttributeName("value"); b2.CloseElement();
            b2.AddMarkupContent(280, "\n            ");
            // Regenerates the reset password in place, replacing whatever was typed.
            b2.OpenElement(281, "button"); b2.AddAttribute(282, "type", "button"); b2.AddAttribute(283, "class", "btn btn-outline-secondary"); b2.AddAttribute(284, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sifirlaParola = CalsalorKimlikServisi.GeciciParolaUret(14)));
            b2.AddMarkupContent(285, "<i class=\"bi bi-magic\"></i> "); b2.AddContent(286, CalsalorKimlikMetinleri.Al("y_Uret")); b2.CloseElement();
            b2.CloseElement();
            b2.AddMarkupContent(287, "\n        ");
            b2.OpenElement(288, "div"); b2.AddAttribute(289, "class", "form-text mb-3"); b2.AddContent(290, CalsalorKimlikMetinleri.Bicim("ParolaKurallari", Secenekler.ParolaEnAzUzunluk)); b2.CloseElement();
            b2.AddMarkupContent(291, "\n        ");
            b2.OpenElement(292, "div"); b2.AddAttribute(293, "class", "form-check");
            b2.OpenElement(294, "input"); b2.AddAttribute(295, "class", "form-check-input"); b2.AddAttribute(296, "type", "checkbox"); b2.AddAttribute(297, "id", "kk-degismeli");
            b2.AddAttribute(298, "checked", BindConverter.FormatValue(_sifirlaDegismeli)); b2.AddAttribute(299, "onchange", EventCallback.Factory.CreateBinder(this, v => _sifirlaDegismeli = v, _sifirlaDegismeli)); b2.SetUpdatesAttributeName("checked"); b2.CloseElement();
            b2.AddMarkupContent(300, "\n            ");
            b2.OpenElement(301, "label"); b2.AddAttribute(302, "class", "form-check-label"); b2.AddAttribute(303, "for", "kk-degismeli"); b2.AddContent(304, CalsalorKimlikMetinleri.Al("y_DegismeliSor")); b2.CloseElement();
            b2.CloseElement();
            // Shows the error that SifirlaAsync writes into the shared _hata field.
            if (_hata != null)
            {
                b2.OpenElement(305, "div"); b2.AddAttribute(306, "class", "alert alert-danger mt-3 mb-0 py-2"); b2.AddAttribute(307, "role", "alert"); b2.AddContent(308, _hata); b2.CloseElement();
            }
        }));
        b.AddAttribute(309, "Footer", (RenderFragment)(b2 =>
        {
            b2.OpenElement(310, "button"); b2.AddAttribute(311, "type", "button"); b2.AddAttribute(312, "class", "btn btn-outline-secondary"); b2.AddAttribute(313, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sifirlaAcik = false)); b2.AddContent(314, CalsalorKimlikMetinleri.Al("y_Vazgec")); b2.CloseElement();
            b2.AddMarkupContent(315, "\n        ");
            // Shares the _mesgul flag with the save button, so either action in flight disables
            // both buttons.
            b2.OpenElement(316, "button"); b2.AddAttribute(317, "type", "button"); b2.AddAttribute(318, "class", "btn btn-warning"); b2.AddAttribute(319, "data-eylem", "parola-sifirla"); b2.AddAttribute(320, "disabled", _mesgul); b2.AddAttribute(321, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SifirlaAsync));
            b2.AddMarkupContent(322, "<i class=\"bi bi-key\"></i> "); b2.AddContent(323, CalsalorKimlikMetinleri.Al("y_Sifirla")); b2.CloseElement();
        }));
        b.CloseComponent();
        b.AddMarkupContent(324, "\n\n");

        b.OpenComponent<CalsalorConfirm>(325);
        // The reference capture runs when the component is created; until then _onay is null and
        // KilidiAcAsync and SilAsync return without doing anything.
        b.AddComponentReferenceCapture(326, v => _onay = (CalsalorConfirm)v);
        b.CloseComponent();
        b.AddMarkupContent(327, "\n");
        b.OpenComponent<CalsalorToast>(328);
        b.AddComponentReferenceCapture(329, v => _toast = (CalsalorToast)v);
        b.CloseComponent();
    }

    /// <summary>
    /// The order matters: _ben is read first, then the columns are built, then the list is loaded.
    /// If the await on AuthState does not finish at once, Blazor renders in between with the
    /// initial empty list and empty column set.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (AuthState != null)
        {
            var durum = await AuthState;
            // A user with no identity name leaves _ben empty.
            _ben = durum.User.Identity?.Name ?? string.Empty;
        }
        KolonlariKur();
        await YukleAsync();
    }

    private async Task YukleAsync()
    {
        // Reloads the entire list after every change instead of patching single rows, so
        // server-side edits show up too.
        var liste = await Depo.ListeleAsync();
        _liste = liste.OrderBy(x => x.KullaniciAdi, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// With an empty or whitespace filter, all resources are returned. Otherwise a resource matches
    /// when its name or description contains the text, ignoring case under the current culture; a
    /// null description never matches.
    /// </summary>
    private IEnumerable<CalsalorKaynak> GorunenKaynaklar =>
        string.IsNullOrWhiteSpace(_kaynakAra)
            ? Kaynaklar ?? []
            : (Kaynaklar ?? []).Where(k => k.Ad.Contains(_kaynakAra, StringComparison.CurrentCultureIgnoreCase)
                || (k.Aciklama?.Contains(_kaynakAra, StringComparison.CurrentCultureIgnoreCase) ?? false));

    /// <summary>
    /// A user counts as locked only while the lock end lies strictly in the future; a past or
    /// missing end means not locked.
    /// </summary>
    private bool KilitliMi(CalsalorKullanici k) =>
        k.KilitBitisUtc.HasValue && k.KilitBitisUtc.Value > DateTimeOffset.UtcNow;

    /// <summary>
    /// Inactive takes precedence over locked: a user who is both gets the inactive text, and only
    /// an active user can show as locked.
    /// </summary>
    private string DurumMetni(CalsalorKullanici k) =>
        !k.AktifMi ? CalsalorKimlikMetinleri.Al("y_Pasif")
            : KilitliMi(k) ? CalsalorKimlikMetinleri.Al("y_Kilitli")
            : CalsalorKimlikMetinleri.Al("y_Aktif");

    /// <summary>
    /// Administrators show "∗" instead of a list. For other users, each stored id is replaced by
    /// the name of the resource whose Id equals it under ordinal comparison, and falls back to the
    /// raw id when no resource matches.
    /// </summary>
    private string KaynakAdlari(CalsalorKullanici k) =>
        k.RolVarMi(Secenekler.YoneticiRolu)
            ? "∗"
            : string.Join(", ", k.Kaynaklar.Select(id => Kaynaklar?.FirstOrDefault(x => x.Id == id)?.Ad ?? id));

    /// <summary>
    /// Converts to the local time zone of the running process and formats it; a null value gives an
    /// empty string.
    /// </summary>
    private static string Tarih(DateTimeOffset? t) =>
        t?.ToLocalTime().ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>
    /// Builds the column list once. Text gives each column its plain-text value, Template draws its
    /// markup, and SortKey, where present, overrides the sort value. The resource column is
    /// included only when resources were supplied at initialization.
    /// </summary>
    private void KolonlariKur()
    {
        var kolonlar = new List<CalsalorColumn<CalsalorKullanici>>
        {
            // Kullanıcı: avatar + ad + ad soyad.
            new()
            {
                // Text joins user name and full name, while sorting uses the user name alone.
                Key = "ad", Title = CalsalorKimlikMetinleri.Al("y_Kullanici"), Gruplanabilir = false,
                Text = x => x.KullaniciAdi + " " + x.AdSoyad,
                SortKey = x => x.KullaniciAdi,
                Template = x => b =>
                {
                    b.OpenElement(330, "span"); b.AddAttribute(331, "class", "calsalor-kullanici__kimlik");
                    b.OpenElement(332, "span"); b.AddAttribute(333, "class", "calsalor-kullanici__avatar"); b.AddAttribute(334, "aria-hidden", "true");
                    // The avatar shows the first character of the user name, uppercased in the
                    // current culture, or "?" when the name is empty.
                    b.AddContent(335, x.KullaniciAdi.Length > 0 ? x.KullaniciAdi[..1].ToUpper(System.Globalization.CultureInfo.CurrentCulture) : "?"); b.CloseElement();
                    b.AddMarkupContent(336, "\n                        ");
                    b.OpenElement(337, "span"); b.AddAttribute(338, "class", "fw-semibold"); b.AddContent(339, x.KullaniciAdi); b.CloseElement();
                    if (!string.IsNullOrWhiteSpace(x.AdSoyad))
                    {
                        b.OpenElement(340, "span"); b.AddAttribute(341, "class", "text-body-secondary"); b.AddMarkupContent(342, "· "); b.AddContent(343, x.AdSoyad); b.CloseElement();
                    }
                    b.CloseElement(); b.AddContent(344, " ");
                },
            },
            new() { Key = "eposta", Title = CalsalorKimlikMetinleri.Al("y_Eposta"), Width = "220px", Gruplanabilir = false, Text = x => x.Eposta },
            new() { Key = "telefon", Title = CalsalorKimlikMetinleri.Al("y_Telefon"), Width = "160px", Gruplanabilir = false, DefaultHidden = true, Text = x => x.Telefon },
            new()
            {
                Key = "rol", Title = CalsalorKimlikMetinleri.Al("y_Roller"), Width = "170px",
                Text = x => string.Join(", ", x.Roller),
                Template = x => b =>
                {
                    b.OpenElement(345, "span"); b.AddAttribute(346, "class", "calsalor-kullanici__roller");
                    foreach (var rol in x.Roller)
                    {
                        // A role equal to the administrator role, ignoring case, gets an extra
                        // modifier class.
                        b.OpenElement(347, "span"); b.AddAttribute(348, "class", "calsalor-kullanici__rol " + (string.Equals(rol, Secenekler.YoneticiRolu, StringComparison.OrdinalIgnoreCase) ? "calsalor-kullanici__rol--yonetici" : null)); b.AddContent(349, rol); b.CloseElement();
                    }
                    b.CloseElement(); b.AddContent(350, " ");
                },
            },
            new() { Key = "grup", Title = CalsalorKimlikMetinleri.Al("y_Gruplar"), Width = "160px", DefaultHidden = true, Text = x => string.Join(", ", x.Gruplar) },
        };
        // AddRange with a one-element or an empty array inserts the resource column only when
        // Kaynaklar has entries, keeping it between the group and status columns.
        kolonlar.AddRange((Kaynaklar?.Count ?? 0) > 0
            ? new[] { new CalsalorColumn<CalsalorKullanici> { Key = "kaynak", Title = KaynakBasligi ?? CalsalorKimlikMetinleri.Al("y_Kaynaklar"), Width = "220px", Gruplanabilir = false, Text = KaynakAdlari } }
            : Array.Empty<CalsalorColumn<CalsalorKullanici>>());
        kolonlar.Add(new CalsalorColumn<CalsalorKullanici>
        {
            Key = "durum", Title = CalsalorKimlikMetinleri.Al("y_Durum"), Width = "150px", Text = DurumMetni,
            Template = x => b =>
            {
                b.OpenElement(351, "span"); b.AddAttribute(352, "class", "d-inline-flex align-items-center gap-1");
                b.OpenComponent<CalsalorStatusPill>(353);
                // Maps status to pill modifiers with the same precedence as DurumMetni: inactive
                // gives "unknown", locked gives "stopped", anything else gives "running".
                b.AddComponentParameter(354, nameof(CalsalorStatusPill.Modifier), !x.AktifMi ? "unknown" : KilitliMi(x) ? "stopped" : "running");
                b.AddComponentParameter(355, nameof(CalsalorStatusPill.Label), DurumMetni(x));
                // The lock end time is set as the pill title only while the user is locked;
                // otherwise null is passed.
                b.AddComponentParameter(356, "Title", KilitliMi(x) ? Tarih(x.KilitBitisUtc) : null);
                b.CloseComponent();
                // A key icon marks users whose ParolaDegismeli flag is set, which the reset dialog
                // sets through its checkbox.
                if (x.ParolaDegismeli)
                {
                    b.OpenElement(357, "i"); b.AddAttribute(358, "class", "bi bi-key text-warning"); b.AddAttribute(359, "title", CalsalorKimlikMetinleri.Al("y_DegismeliRozet")); b.CloseElement();
                }
                b.CloseElement(); b.AddContent(360, " ");
            },
        });
        kolonlar.Add(new CalsalorColumn<CalsalorKullanici>
        {
            Key = "songiris", Title = CalsalorKimlikMetinleri.Al("y_SonGiris"), Width = "140px", Gruplanabilir = false,
            Type = GridColType.Date, Value = x => x.SonGirisUtc?.LocalDateTime,
            SortKey = x => x.SonGirisUtc,
            Text = x => x.SonGirisUtc.HasValue ? Tarih(x.SonGirisUtc) : CalsalorKimlikMetinleri.Al("y_Hic"),
        });
        // ActionOnly column holding the per-row buttons; each button stops click propagation so
        // the grid's OnRowClick does not also open the edit dialog.
        kolonlar.Add(new CalsalorColumn<CalsalorKullanici>
        {
            Key = "islem", Title = CalsalorKimlikMetinleri.Al("y_Islemler"), Width = "224px",
            CssClass = "calsalor-al-end", ActionOnly = true, Gruplanabilir = false,
            Template = x => b =>
            {
                b.OpenElement(361, "div"); b.AddAttribute(362, "class", "calsalor-actions");
                b.OpenElement(363, "button"); b.AddAttribute(364, "type", "button"); b.AddAttribute(365, "class", "calsalor-iconbtn"); b.AddAttribute(366, "title", CalsalorKimlikMetinleri.Al("y_Duzenle")); b.AddAttribute(367, "data-eylem", "kullanici-duzenle"); b.AddAttribute(368, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Duzenle(x))); b.AddEventStopPropagationAttribute(369, "onclick", true); b.AddMarkupContent(370, "<i class=\"bi bi-pencil\"></i>"); b.CloseElement();
                b.AddMarkupContent(371, "\n                        ");
                b.OpenElement(372, "button"); b.AddAttribute(373, "type", "button"); b.AddAttribute(374, "class", "calsalor-iconbtn"); b.AddAttribute(375, "title", CalsalorKimlikMetinleri.Al("y_Kopyala")); b.AddAttribute(376, "data-eylem", "kullanici-kopyala"); b.AddAttribute(377, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Kopyala(x))); b.AddEventStopPropagationAttribute(378, "onclick", true); b.AddMarkupContent(379, "<i class=\"bi bi-copy\"></i>"); b.CloseElement();
                b.AddMarkupContent(380, "\n                        ");
                b.OpenElement(381, "button"); b.AddAttribute(382, "type", "button"); b.AddAttribute(383, "class", "calsalor-iconbtn"); b.AddAttribute(384, "title", CalsalorKimlikMetinleri.Al("y_ParolaSifirla")); b.AddAttribute(385, "data-eylem", "kullanici-parola"); b.AddAttribute(386, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SifirlaAc(x))); b.AddEventStopPropagationAttribute(387, "onclick", true); b.AddMarkupContent(388, "<i class=\"bi bi-key\"></i>"); b.CloseElement();
                b.AddMarkupContent(389, "\n                        ");
                // Unlock is disabled unless KilitliMi reports the user as currently locked, and
                // the tooltip text changes with that state.
                b.OpenElement(390, "button"); b.AddAttribute(391, "type", "button"); b.AddAttribute(392, "class", "calsalor-iconbtn calsalor-iconbtn--warning"); b.AddAttribute(393, "title", KilitliMi(x) ? CalsalorKimlikMetinleri.Al("y_KilidiAc") : CalsalorKimlikMetinleri.Al("y_KilitliDegil")); b.AddAttribute(394, "disabled", !KilitliMi(x)); b.AddAttribute(395, "data-eylem", "kullanici-kilit"); b.AddAttribute(396, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => KilidiAcAsync(x))); b.AddEventStopPropagationAttribute(397, "onclick", true); b.AddMarkupContent(398, "<i class=\"bi bi-unlock\"></i>"); b.CloseElement();
                b.AddMarkupContent(399, "\n                        ");
                // Delete is disabled on the signed-in user's own row, matched by BenMi.
                b.OpenElement(400, "button"); b.AddAttribute(401, "type", "button"); b.AddAttribute(402, "class", "calsalor-iconbtn calsalor-iconbtn--danger"); b.AddAttribute(403, "title", BenMi(x) ? CalsalorKimlikMetinleri.Al("y_KendiniSilemez") : CalsalorKimlikMetinleri.Al("y_Sil")); b.AddAttribute(404, "disabled", BenMi(x)); b.AddAttribute(405, "data-eylem", "kullanici-sil"); b.AddAttribute(406, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SilAsync(x))); b.AddEventStopPropagationAttribute(407, "onclick", true); b.AddMarkupContent(408, "<i class=\"bi bi-trash\"></i>"); b.CloseElement();
                b.CloseElement(); b.AddContent(409, " ");
            },
        });
        _kolonlar = kolonlar;
    }

    /// <summary>
    /// Compares the name case-insensitively with the signed-in name captured at initialization.
    /// </summary>
    private bool BenMi(CalsalorKullanici x) =>
        string.Equals(x.KullaniciAdi, _ben, StringComparison.OrdinalIgnoreCase);

    // --- Düzenleme ---

    private void Yeni()
    {
        // A new user starts with only the last role in the configured list, so that list must hold
        // at least one role.
        _form = new CalsalorKullanici { Roller = [Secenekler.Roller[^1]] };
        FormAc(_form, true, CalsalorKimlikMetinleri.Al("y_YeniBaslik"));
    }

    /// <summary>
    /// The form works on the object returned by Kopya rather than on the row instance held in
    /// _liste.
    /// </summary>
    private void Duzenle(CalsalorKullanici x) => FormAc(x.Kopya(), false, CalsalorKimlikMetinleri.Al("y_DuzenleBaslik"));

    /// <summary>
    /// Copies keep whatever Kopya carries over but clear the personal fields and get a fresh unused
    /// name; they are opened in new-user mode, so the name is editable and an initial password is
    /// generated.
    /// </summary>
    private void Kopyala(CalsalorKullanici x)
    {
        var kopya = x.Kopya();
        kopya.KullaniciAdi = BenzersizAd(x.KullaniciAdi);
        kopya.AdSoyad = string.Empty;
        kopya.Eposta = string.Empty;
        kopya.Telefon = string.Empty;
        FormAc(kopya, true, CalsalorKimlikMetinleri.Al("y_KopyaBaslik"));
    }

    /// <summary>
    /// Appends a counter starting at 2 and increases it until no listed user has that name,
    /// ignoring case. For example, base "ali" with "ali2" and "ali3" present gives "ali4". The bare
    /// base name is never returned.
    /// </summary>
    private string BenzersizAd(string temel)
    {
        var sayac = 2;
        while (_liste.Any(x => string.Equals(x.KullaniciAdi, $"{temel}{sayac}", StringComparison.OrdinalIgnoreCase)))
        {
            sayac++;
        }
        return $"{temel}{sayac}";
    }

    /// <summary>
    /// Resets all edit-dialog state for the chosen record: mode, title, group text, initial
    /// password, resource filter and error. A new record gets a generated initial password, while
    /// an edit starts with an empty one.
    /// </summary>
    private void FormAc(CalsalorKullanici k, bool yeni, string baslik)
    {
        _form = k;
        _yeniMi = yeni;
        _modalBaslik = baslik;
        _gruplar = string.Join(", ", k.Gruplar);
        _ilkParola = yeni ? CalsalorKimlikServisi.GeciciParolaUret(14) : string.Empty;
        _kaynakAra = string.Empty;
        // Clears both the message and the field highlight so errors from an earlier attempt do not
        // show again.
        _hata = _hataAlan = null;
        _duzenleAcik = true;
    }

    private void Kapat() => _duzenleAcik = false;

    /// <summary>
    /// Removes every case-insensitive match before adding the role once, so repeated toggles never
    /// leave duplicates and an unchecked role is fully removed.
    /// </summary>
    private void RolDegis(string rol, bool secili)
    {
        _form.Roller.RemoveAll(r => string.Equals(r, rol, StringComparison.OrdinalIgnoreCase));
        if (secili)
        {
            _form.Roller.Add(rol);
        }
    }

    /// <summary>
    /// Same remove-then-add rule as RolDegis, applied to resource ids.
    /// </summary>
    private void KaynakDegis(string id, bool secili)
    {
        _form.Kaynaklar.RemoveAll(r => string.Equals(r, id, StringComparison.OrdinalIgnoreCase));
        if (secili)
        {
            _form.Kaynaklar.Add(id);
        }
    }

    /// <summary>
    /// Replaces the form's list with every supplied resource id, dropping any stored id that is not
    /// among them.
    /// </summary>
    private void TumKaynaklar() => _form.Kaynaklar = (Kaynaklar ?? []).Select(k => k.Id).ToList();

    /// <summary>
    /// Checks run locally first: the user name must contain non-whitespace text and at least one
    /// role must be chosen. Both checks return before _mesgul is set, so no busy state is left
    /// behind. The service's error codes are shown with an "h_" prefix.
    /// </summary>
    private async Task KaydetAsync()
    {
        _hata = _hataAlan = null;
        if (string.IsNullOrWhiteSpace(_form.KullaniciAdi))
        {
            _hata = CalsalorKimlikMetinleri.Al("y_Zorunlu");
            _hataAlan = "ad";
            return;
        }
        if (_form.Roller.Count == 0)
        {
            _hata = CalsalorKimlikMetinleri.Al("y_RolSec");
            _hataAlan = "rol";
            return;
        }
        // Parses the group text back into a list, trimming entries and dropping empty ones; for
        // example " a, ,b " becomes ["a", "b"].
        _form.Gruplar = _gruplar.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        _mesgul = true;
        try
        {
            // The initial password is sent only in new-user mode; for edits null is passed.
            var sonuc = await Servis.KaydetAsync(_form, _yeniMi, _yeniMi ? _ilkParola : null, _ben);
            if (!sonuc.Basarili)
            {
                _hata = string.Join(" ", sonuc.Hatalar.Select(h => CalsalorKimlikMetinleri.Al("h_" + h)));
                // The password field is highlighted when any error code starts with "Parola" under
                // ordinal comparison; otherwise no field is highlighted.
                _hataAlan = sonuc.Hatalar.Any(h => h.StartsWith("Parola", StringComparison.Ordinal)) ? "parola" : null;
                return;
            }
            // On success the dialog closes before the toast and reload, and the toast shows the
            // user name with surrounding whitespace trimmed.
            _duzenleAcik = false;
            _toast?.ShowSuccess(CalsalorKimlikMetinleri.Bicim("y_Kaydedildi", _form.KullaniciAdi.Trim()));
            await YukleAsync();
        }
        finally
        {
            // The finally block clears the busy flag even when the service throws, so the buttons
            // become enabled again.
            _mesgul = false;
        }
    }

    // --- Parola sıfırlama ---

    private void SifirlaAc(CalsalorKullanici x)
    {
        // Sets the target before opening, so SifirlaAsync can read _sifirlaHedef with the
        // null-forgiving operator.
        _sifirlaHedef = x.KullaniciAdi;
        _sifirlaParola = CalsalorKimlikServisi.GeciciParolaUret(14);
        _sifirlaDegismeli = true;
        // Clears the shared message so an edit-dialog error is not shown in this dialog.
        _hata = null;
        _sifirlaAcik = true;
    }

    private async Task SifirlaAsync()
    {
        _mesgul = true;
        try
        {
            // Passes the chosen password, the must-change flag and the signed-in name as the
            // acting user.
            var sonuc = await Servis.YoneticiSifirlaAsync(_sifirlaHedef!, _sifirlaParola, _sifirlaDegismeli, _ben);
            if (!sonuc.Basarili)
            {
                // On failure the dialog stays open and the error texts appear in its alert.
                _hata = string.Join(" ", sonuc.Hatalar.Select(h => CalsalorKimlikMetinleri.Al("h_" + h)));
                return;
            }
            _sifirlaAcik = false;
            _toast?.ShowSuccess(CalsalorKimlikMetinleri.Bicim("y_Sifirlandi", _sifirlaHedef!));
            await YukleAsync();
        }
        finally
        {
            _mesgul = false;
        }
    }

    // --- Kilit / silme ---

    private async Task KilidiAcAsync(CalsalorKullanici x)
    {
        // Does nothing when the confirm component has not been captured or the operator declines
        // the question.
        if (_onay is null || !await _onay.AskAsync(
            CalsalorKimlikMetinleri.Bicim("y_KilitSoru", x.KullaniciAdi),
            CalsalorKimlikMetinleri.Al("y_KilidiAc"), CalsalorKimlikMetinleri.Al("y_KilidiAc"),
            CalsalorKimlikMetinleri.Al("y_Vazgec")))
        {
            return;
        }
        // The list is reloaded whether or not the service call succeeded; Bildir chooses between
        // the success and error toast.
        var sonuc = await Servis.KilidiAcAsync(x.KullaniciAdi, _ben);
        Bildir(sonuc, CalsalorKimlikMetinleri.Bicim("y_KilitAcildi", x.KullaniciAdi));
        await YukleAsync();
    }

    private async Task SilAsync(CalsalorKullanici x)
    {
        // Same confirmation pattern as KilidiAcAsync, with an additional true argument passed to
        // AskAsync.
        if (_onay is null || !await _onay.AskAsync(
            CalsalorKimlikMetinleri.Bicim("y_SilSoru", x.KullaniciAdi),
            CalsalorKimlikMetinleri.Al("y_Sil"), CalsalorKimlikMetinleri.Al("y_Sil"),
            CalsalorKimlikMetinleri.Al("y_Vazgec"), true))
        {
            return;
        }
        var sonuc = await Servis.SilAsync(x.KullaniciAdi, _ben);
        Bildir(sonuc, CalsalorKimlikMetinleri.Bicim("y_Silindi", x.KullaniciAdi));
        await YukleAsync();
    }

    /// <summary>
    /// Shows the given success text, or joins the "h_"-prefixed error codes into one error toast;
    /// both calls do nothing when the toast is not yet captured.
    /// </summary>
    private void Bildir(CalsalorKimlikSonuc sonuc, string basariMetni)
    {
        if (sonuc.Basarili)
        {
            _toast?.ShowSuccess(basariMetni);
            return;
        }
        _toast?.ShowError(string.Join(" ", sonuc.Hatalar.Select(h => CalsalorKimlikMetinleri.Al("h_" + h))));
    }
}
