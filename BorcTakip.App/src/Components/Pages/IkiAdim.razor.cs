/*
 * Lets the signed-in user turn TOTP two-step verification on and off, and shows admins a panel of
 * every user who has it enabled so they can reset any of them. OnInitializedAsync resolves the
 * user name and demo flag, then YukleAsync loads the user's record and the enabled-user list from
 * Depo. BuildRenderTree picks one card state from those fields: a demo notice, enabled, setup
 * pending (a new secret is held) or off. Each action (BaslatAsync, EtkinlestirAsync, KapatAsync,
 * SifirlaAsync) changes Depo. Every action except BaslatAsync then calls YukleAsync, so the next
 * render reflects the stored state. Render sequence numbers are fixed literals, and each branch
 * and helper uses its own range.
 */
using BorcTakip.App.Altyapi;
using BorcTakip.App.Resources;
using Calsalor.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;

namespace BorcTakip.App.Components.Pages;

/// <summary>
/// İki adımlı doğrulama (2FA) ayarı.
///
/// Standart TOTP kullanılır (Microsoft Authenticator, Google Authenticator gibi uygulamaların
/// hepsi aynı standardı konuşur). Sır QR/manuel kod olarak gösterilir, kodları uygulama üretir.
///
/// Yöneticiler bu ekrandan herhangi bir kullanıcının (kendileri de dahil) 2FA'sını sıfırlayabilir.
/// </summary>
[Authorize]
[Route("/hesap/iki-adim")]
public class IkiAdimAyari : ComponentBase
{
    /// <summary>
    /// Identity name of the signed-in user, or an empty string when the identity has no name. It is
    /// the key for every Depo call on the user's own record.
    /// </summary>
    private string _kullanici = "";
    /// <summary>
    /// When true, the card shows only a notice, so none of the start, verify or close controls are
    /// rendered for this account.
    /// </summary>
    private bool _demoHesabi;

    /// <summary>
    /// Stored record for the current user. Only a record with Etkin set to true selects the enabled
    /// branch; null or a record that is not enabled falls through to the setup or off branch.
    /// </summary>
    private IkiAdimKaydi? _kayit;
    /// <summary>
    /// Starts empty, so the admin panel shows its "nobody" message until YukleAsync has filled it.
    /// </summary>
    private IReadOnlyList<string> _etkinler = [];

    // 2FA kurulumu devam ediyorsa geçici sır + QR (yetkili kullanıcı kendisi için başlatıyor).
    private string? _yeniSir;
    /// <summary>
    /// Base64 PNG of the otpauth address. It is set together with _yeniSir and is only rendered
    /// while that secret is non-null.
    /// </summary>
    private string? _qr;
    /// <summary>
    /// One value is shared by both code inputs. That works because the enabled and setup branches
    /// never render together.
    /// </summary>
    private string? _kod;
    /// <summary>
    /// Rendered under whichever branch is shown. Each action clears it before it runs.
    /// </summary>
    private string? _hata;

    /// <summary>
    /// When no confirmation component cascades in, KapatAsync and SifirlaAsync go ahead without
    /// asking.
    /// </summary>
    [CascadingParameter] private CalsalorConfirm? Onay { get; set; }
    /// <summary>
    /// Verification time comes from this provider, not from DateTime directly.
    /// </summary>
    [Inject] private TimeProvider Saat { get; set; } = default!;
    [Inject] private AuthenticationStateProvider Auth { get; set; } = default!;
    [Inject] private IkiAdimDeposu Depo { get; set; } = default!;
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;

    /// <summary>
    /// Sequence ranges: 0–24 header, 25–28 demo notice, 29–68 AcikDurum, 69–128 KurulumDurumu,
    /// 129–144 KapaliDurum, 145–147 error and 148–151 the AuthorizeView. YoneticiPaneli uses
    /// 152–181. Keep the ranges disjoint when you add markup so the diffing stays stable.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(baslik =>
        {
            baslik.AddContent(2, L["App.Ad"]);
            baslik.AddMarkupContent(3, " · ");
            baslik.AddContent(4, L["IkiAdim.Baslik"]);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n\r\n");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "calsalor-page-head");
        builder.OpenElement(8, "div");
        builder.OpenElement(9, "h1");
        builder.AddAttribute(10, "class", "calsalor-page-title");
        builder.AddMarkupContent(11, "<i class=\"bi bi-shield-lock me-2 text-secondary\"></i>");
        builder.AddContent(12, L["IkiAdim.Baslik"]);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n        ");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "calsalor-page-sub");
        builder.AddContent(16, L["IkiAdim.Alt"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n\r\n");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "row g-3");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "col-xl-7");
        builder.OpenElement(22, "section");
        builder.AddAttribute(23, "class", "calsalor-card ajan-kart");
        builder.AddAttribute(24, "data-testid", "iki-adim");

        // The demo check comes first, so a demo account never sees an enabled record. An enabled
        // record also wins over a pending secret.
        if (_demoHesabi)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "alert alert-info mb-0");
            builder.AddMarkupContent(27, "<i class=\"bi bi-info-circle me-1\"></i>");
            builder.AddContent(28, L["IkiAdim.Demo"]);
            builder.CloseElement();
        }
        else if (_kayit is { Etkin: true } kayit)
        {
            AcikDurum(builder, kayit);
        }
        else if (_yeniSir is not null)
        {
            KurulumDurumu(builder, _yeniSir);
        }
        else
        {
            KapaliDurum(builder);
        }

        if (_hata is not null)
        {
            builder.OpenElement(145, "div");
            builder.AddAttribute(146, "class", "alert alert-danger py-2 mt-3 mb-0");
            builder.AddContent(147, _hata);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(148, "\r\n\r\n    ");

        // The "Admin" policy decides whether the panel renders at all. The authentication state
        // passed to the child content is ignored.
        builder.OpenComponent<AuthorizeView>(149);
        builder.AddComponentParameter(150, "Policy", "Admin");
        builder.AddAttribute(151, "ChildContent", (RenderFragment<AuthenticationState>)(_ => YoneticiPaneli));
        builder.CloseComponent();

        // Closes the row wrapper, so the admin column sits beside the card column when it is
        // rendered.
        builder.CloseElement();
    }

    private void AcikDurum(RenderTreeBuilder builder, IkiAdimKaydi kayit)
    {
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "d-flex align-items-center gap-2 mb-3");
        builder.OpenElement(31, "span");
        builder.AddAttribute(32, "class", "badge text-bg-success");
        builder.AddMarkupContent(33, "<i class=\"bi bi-shield-check me-1\"></i>");
        builder.AddContent(34, L["IkiAdim.Acik"]);
        builder.CloseElement();
        builder.AddMarkupContent(35, "\r\n                    ");
        builder.OpenElement(36, "span");
        builder.AddAttribute(37, "class", "small text-body-secondary");
        // Shown as the change time of the enabled record, converted to the process's local time
        // zone and formatted as day.month.year with a 24-hour time.
        var acilis = kayit.Degisiklik.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        // The localized template is expected to contain a {0} placeholder for the formatted time.
        builder.AddContent(38, string.Format(L["IkiAdim.AcilisTarihi"].Value, acilis));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(39, "\r\n                ");

        builder.OpenElement(40, "p");
        builder.AddAttribute(41, "class", "small text-body-secondary");
        builder.AddContent(42, L["IkiAdim.KapatAciklama"]);
        builder.CloseElement();
        builder.AddMarkupContent(43, "\r\n                ");

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "row g-2 align-items-end");
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "col-sm-5");
        // KodAlani takes 48–60 here, which is why the next literal is 61.
        KodAlani(builder, 48, "ia-kapat");
        builder.CloseElement();
        builder.AddMarkupContent(61, "\r\n                    ");
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "col-sm-7");
        builder.OpenElement(64, "button");
        builder.AddAttribute(65, "class", "btn btn-outline-danger");
        // Closing needs a valid code from the stored secret; see KapatAsync.
        builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KapatAsync));
        builder.AddMarkupContent(67, "<i class=\"bi bi-shield-x me-1\"></i>");
        builder.AddContent(68, L["IkiAdim.Kapat"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void KurulumDurumu(RenderTreeBuilder builder, string sir)
    {
        builder.OpenElement(69, "ol");
        builder.AddAttribute(70, "class", "small ps-3 mb-3");
        builder.OpenElement(71, "li");
        builder.AddContent(72, L["IkiAdim.Adim1"]);
        builder.CloseElement();
        builder.AddMarkupContent(73, "\r\n                    ");
        builder.OpenElement(74, "li");
        builder.AddContent(75, L["IkiAdim.Adim2"]);
        builder.CloseElement();
        builder.AddMarkupContent(76, "\r\n                    ");
        builder.OpenElement(77, "li");
        builder.AddContent(78, L["IkiAdim.Adim3"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(79, "\r\n                ");

        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "d-flex flex-wrap gap-4 align-items-center mb-3");
        builder.OpenElement(82, "img");
        builder.AddAttribute(83, "class", "bt-qr");
        // Built from _qr, which BaslatAsync filled for the same secret shown in text below.
        builder.AddAttribute(84, "src", "data:image/png;base64," + _qr);
        builder.AddAttribute(85, "alt", L["IkiAdim.QrAlt"].Value);
        builder.AddAttribute(86, "width", "180");
        builder.AddAttribute(87, "height", "180");
        builder.CloseElement();
        builder.AddMarkupContent(88, "\r\n                    ");
        builder.OpenElement(89, "div");
        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "small text-body-secondary");
        builder.AddContent(92, L["IkiAdim.ElleAnahtar"]);
        builder.CloseElement();
        builder.AddMarkupContent(93, "\r\n                        ");
        builder.OpenElement(94, "code");
        builder.AddAttribute(95, "class", "fs-6 user-select-all");
        builder.AddAttribute(96, "data-testid", "iki-adim-sir");
        // The secret shown for manual entry, grouped by Totp.Grupla. user-select-all lets one
        // click select the whole value.
        builder.AddContent(97, Totp.Grupla(sir));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(98, "\r\n                ");

        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "row g-2 align-items-end");
        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "col-sm-5");
        // Here KodAlani takes 103–115, so the next literal is 116.
        KodAlani(builder, 103, "ia-kod");
        builder.CloseElement();
        builder.AddMarkupContent(116, "\r\n                    ");
        builder.OpenElement(117, "div");
        builder.AddAttribute(118, "class", "col-sm-7 d-flex gap-2");
        builder.OpenElement(119, "button");
        builder.AddAttribute(120, "class", "btn btn-primary");
        // The code typed here reaches EtkinlestirAsync through _kod.
        builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EtkinlestirAsync));
        builder.AddMarkupContent(122, "<i class=\"bi bi-shield-check me-1\"></i>");
        builder.AddContent(123, L["IkiAdim.Dogrula"]);
        builder.CloseElement();
        builder.AddMarkupContent(124, "\r\n                        ");
        builder.OpenElement(125, "button");
        builder.AddAttribute(126, "class", "btn btn-outline-secondary");
        // Cancel only clears in-memory state and calls no Depo method, so the secret already
        // passed to Depo.BaslatAsync is not removed here. _kod also keeps its value.
        builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            _yeniSir = null;
            _hata = null;
        }));
        builder.AddContent(128, L["Ortak.Vazgec"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void KapaliDurum(RenderTreeBuilder builder)
    {
        builder.OpenElement(129, "div");
        builder.AddAttribute(130, "class", "d-flex align-items-center gap-2 mb-3");
        builder.OpenElement(131, "span");
        builder.AddAttribute(132, "class", "badge text-bg-secondary");
        builder.AddContent(133, L["IkiAdim.Kapali"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(134, "\r\n                ");
        builder.OpenElement(135, "p");
        builder.AddAttribute(136, "class", "small text-body-secondary");
        builder.AddContent(137, L["IkiAdim.Neden"]);
        builder.CloseElement();
        builder.AddMarkupContent(138, "\r\n                ");
        builder.OpenElement(139, "button");
        builder.AddAttribute(140, "class", "btn btn-primary");
        // Starting setup persists a pending secret at once; see BaslatAsync.
        builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BaslatAsync));
        builder.AddAttribute(142, "data-eylem", "iki-adim-baslat");
        builder.AddMarkupContent(143, "<i class=\"bi bi-shield-plus me-1\"></i>");
        builder.AddContent(144, L["IkiAdim.Ac"]);
        builder.CloseElement();
    }

    /// <summary>Kod etiketi ve kutusu; sıra numaraları <paramref name="ilk"/>'ten başlayarak 13 yer kaplar.</summary>
    private void KodAlani(RenderTreeBuilder builder, int ilk, string kimlik)
    {
        // The kimlik value ("ia-kapat" or "ia-kod") is both the input id and the label's for
        // target, so the two inputs stay distinct.
        builder.OpenElement(ilk, "label");
        builder.AddAttribute(ilk + 1, "class", "form-label");
        builder.AddAttribute(ilk + 2, "for", kimlik);
        builder.AddContent(ilk + 3, L["IkiAdim.Kod"]);
        builder.CloseElement();
        builder.AddMarkupContent(ilk + 4, "\r\n                        ");
        builder.OpenElement(ilk + 5, "input");
        builder.AddAttribute(ilk + 6, "id", kimlik);
        builder.AddAttribute(ilk + 7, "class", "form-control font-monospace");
        builder.AddAttribute(ilk + 8, "inputmode", "numeric");
        builder.AddAttribute(ilk + 9, "autocomplete", "one-time-code");
        builder.AddAttribute(ilk + 10, "maxlength", "7");
        builder.AddAttribute(ilk + 11, "value", BindConverter.FormatValue(_kod));
        // The binder writes the typed value into _kod on change, not on every keystroke.
        // SetUpdatesAttributeName marks "value" as driven by this event, which keeps the rendered
        // value in step with _kod.
        builder.AddAttribute(ilk + 12, "onchange", EventCallback.Factory.CreateBinder(this, deger => _kod = deger, _kod));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
    }

    /// <summary>
    /// Admin column, rendered only inside the AuthorizeView that checks the "Admin" policy.
    /// </summary>
    private void YoneticiPaneli(RenderTreeBuilder builder)
    {
        builder.OpenElement(152, "div");
        builder.AddAttribute(153, "class", "col-xl-5");
        builder.OpenElement(154, "section");
        builder.AddAttribute(155, "class", "calsalor-card ajan-kart");
        builder.OpenElement(156, "h3");
        builder.AddAttribute(157, "class", "ajan-kart__baslik");
        builder.AddMarkupContent(158, "<i class=\"bi bi-people me-2\"></i>");
        builder.AddContent(159, L["IkiAdim.Kullanicilar"]);
        builder.CloseElement();

        // The empty message is added, but the list element below is still rendered, just with no
        // items.
        if (_etkinler.Count == 0)
        {
            builder.OpenElement(160, "p");
            builder.AddAttribute(161, "class", "small text-body-secondary mb-0");
            builder.AddContent(162, L["IkiAdim.KimseYok"]);
            builder.CloseElement();
        }

        builder.OpenElement(163, "ul");
        builder.AddAttribute(164, "class", "list-unstyled mb-0");
        foreach (var kullanici in _etkinler)
        {
            builder.OpenElement(165, "li");
            builder.AddAttribute(166, "class", "d-flex align-items-center gap-2 py-1 border-bottom border-light-subtle");
            builder.AddMarkupContent(167, "<i class=\"bi bi-shield-check text-success\"></i>");
            builder.OpenElement(168, "span");
            builder.AddAttribute(169, "class", "flex-grow-1");
            builder.AddContent(170, kullanici);
            builder.CloseElement();
            builder.AddMarkupContent(171, "\r\n                            ");
            builder.OpenElement(172, "button");
            builder.AddAttribute(173, "class", "btn btn-sm btn-outline-danger");
            builder.AddAttribute(174, "title", L["IkiAdim.Sifirla"].Value);
            builder.AddAttribute(175, "aria-label", L["IkiAdim.Sifirla"].Value);
            // Each iteration's foreach variable is captured separately, so every button resets its
            // own user.
            builder.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SifirlaAsync(kullanici)));
            builder.AddMarkupContent(177, "<i class=\"bi bi-arrow-counterclockwise\"></i>");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(178, "\r\n                ");

        builder.OpenElement(179, "p");
        builder.AddAttribute(180, "class", "calsalor-hint mt-3 mb-0");
        builder.AddContent(181, L["IkiAdim.SifirlaIpucu"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // The first render can happen before this await finishes. Until then the fields keep their
        // initial values, so the card shows the off state.
        var st = await Auth.GetAuthenticationStateAsync();
        _kullanici = st.User.Identity?.Name ?? "";
        // Decided from the user name alone, before anything is loaded.
        _demoHesabi = Calsalor.Blazor.Auth.CalsalorKimlikSecenekleri.DemoHesabiMi(_kullanici);
        await YukleAsync();
    }

    private async Task YukleAsync()
    {
        // The user's own record is loaded first, then the enabled-user list for the admin panel.
        // Both are reloaded after every action except BaslatAsync.
        _kayit = await Depo.GetirAsync(_kullanici);
        _etkinler = await Depo.EtkinlerAsync();
    }

    private async Task BaslatAsync()
    {
        _hata = null;
        _kod = null;
        // Clearing _hata and _kod first means a code left over from an earlier attempt cannot
        // reach the verify step. A fresh secret is generated on every click.
        _yeniSir = Totp.YeniSir();
        // The otpauth address carries the user name as its account label. Its PNG is kept as
        // base64 for the img src.
        _qr = Totp.QrPngBase64(Totp.OtpAuthAdresi(_yeniSir, _kullanici));
        // The pending secret is stored before the user proves a code. _kayit is not reloaded, so
        // the setup branch renders because _yeniSir is now set.
        await Depo.BaslatAsync(_kullanici, _yeniSir);
    }

    private async Task EtkinlestirAsync()
    {
        _hata = null;
        // İlk kodu kabul ettir, ama o andaki adımı kaydet (aynı kodu bir daha kullanmasınlar).
        long? basarili = _yeniSir is null ? null : Totp.Dogrula(_yeniSir, _kod, 0, Saat.GetUtcNow().UtcDateTime);
        if (basarili is not { } adim)
        {
            _hata = L["IkiAdim.KodHatali"];
            return;
        }
        // The accepted step is saved with the activation. Clearing the pending secret and
        // reloading then lets _kayit select the enabled branch.
        await Depo.EtkinlestirAsync(_kullanici, adim);
        _yeniSir = null;
        _kod = null;
        await YukleAsync();
    }

    /// <summary>Sadece sahibi: mevcut 2FA'yı kapatmak için geçerli bir kod girilmeli (bir başkasının
    /// açık oturumunda çalınan oturumla kendi 2FA'sını kapatmasını engeller; yönetici bunun
    /// yerine BAŞKASININ 2FA'sını sıfırlar — bkz. SifirlaAsync).</summary>
    private async Task KapatAsync()
    {
        _hata = null;
        // The check uses the stored secret and the last step saved with the record, not any
        // pending secret. The step it returns is not saved, because the record is deleted.
        long? adim = _kayit is null ? null : Totp.Dogrula(_kayit.Sir, _kod, _kayit.SonAdim, Saat.GetUtcNow().UtcDateTime);
        if (adim is null) { _hata = L["IkiAdim.KodHatali"]; return; }
        // The code is checked before the question is asked, so a wrong code never opens the
        // confirmation. Declining leaves the record and _kod unchanged.
        if (Onay is not null && !await Onay.AskAsync(L["IkiAdim.KapatOnay"], L["IkiAdim.Kapat"])) return;
        // Only the current user's own record is deleted here.
        await Depo.SilAsync(_kullanici);
        _kod = null;
        await YukleAsync();
    }

    /// <summary>Yönetici bir kullanıcının (kendisi dahil) 2FA kaydını siler. Düğme yalnızca
    /// "Admin" politikasını sağlayanlara gösterilir.</summary>
    private async Task SifirlaAsync(string kullanici)
    {
        // No code is required. The target is any name from the enabled list, and the localized
        // template gets the user name as {0}.
        if (Onay is not null && !await Onay.AskAsync(string.Format(L["IkiAdim.SifirlaOnay"].Value, kullanici), L["IkiAdim.Sifirla"])) return;
        await Depo.SilAsync(kullanici);
        // The reload refreshes both the list and the admin's own record, in case the reset user
        // was the admin.
        await YukleAsync();
    }
}
