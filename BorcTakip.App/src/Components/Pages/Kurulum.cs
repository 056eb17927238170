/*
 * Renders a five-step first-run setup wizard as a hand-built render tree: database connection,
 * administrator account, Logo connection, email and licence. Each render passes the step titles,
 * per-step completion flags and the current step to the wizard component, which reports step
 * changes and a finish request back; the page supplies the content for each step index. Completion
 * flags come from the schema state, from a user list and Logo state that DurumOkuAsync re-reads
 * after each step that changes them, and from the furthest step reached. Once setup is complete, a
 * user outside the Admin role gets only a warning instead of the wizard.
 */
using BorcTakip.Core;
using BorcTakip.App.Altyapi;
using BorcTakip.App.Resources;
using Calsalor.Blazor.Auth;
using Erp.Ajan;
using Erp.Ajan.Blazor;
using Erp.Ajan.Ayarlar;
using BorcTakip.App.Components.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BorcTakip.App.Components.Pages;

[AllowAnonymous]
[Route("/kurulum")]
public class Kurulum : ComponentBase
{
    [Inject] private AuthenticationStateProvider Auth { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ICalsalorKullaniciDeposu Kullanicilar { get; set; } = default!;
    [Inject] private CalsalorKimlikServisi Kimlik { get; set; } = default!;
    [Inject] private AjanAyarlari Ayarlar { get; set; } = default!;
    [Inject] private AjanSemaKurucu Sema { get; set; } = default!;
    [Inject] private KurulumDurumu Durum { get; set; } = default!;
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
    [Inject] private BorcTakip.Core.Calisma.IKapamaOrtami Ortam { get; set; } = default!;

    private int _adim;
    /// <summary>
    /// Setting the step also records the furthest step reached in _enUzak, which never decreases,
    /// so going back to an earlier step keeps later steps marked done.
    /// </summary>
    private int Adim { get => _adim; set { _adim = value; _enUzak = Math.Max(_enUzak, value); } }
    /// <summary>
    /// _admin is read once at initialisation; the other three are refreshed by DurumOkuAsync and
    /// stay false until the schema is ready.
    /// </summary>
    private bool _admin, _yoneticiVar, _logoHazir, _yazimHazir;
    /// <summary>
    /// Rebuilt on every render, one flag per step in the same order as _basliklar. The last two
    /// depend only on how far the user has gone: with _enUzak at 4, both the email step (index 3)
    /// and the licence step (index 4) count as done; with _enUzak at 3, neither does.
    /// </summary>
    private IReadOnlyList<bool> Tamamlananlar =>
    [
        Sema.Hazir,
        _yoneticiVar,
        _logoHazir,
        _enUzak > 3,
        _enUzak >= 4,
    ];

    // Yönetici formu
    private string? _yEposta;
    private string? _yParola, _yTekrar, _yHata;
    private string? _bitirHata;
    private int _enUzak;
    private List<string> _basliklar = [];

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<PageTitle>(0);
        b.AddAttribute(1, "ChildContent", (RenderFragment)(t =>
        {
            t.AddContent(2, L["App.Ad"].Value);
            t.AddMarkupContent(3, " · ");
            t.AddContent(4, L["Nav.Kurulum"].Value);
        }));
        b.CloseComponent();

        // After setup is complete, a non-admin sees only this warning, without the page header or
        // the wizard.
        if (Durum.Tamam && !_admin)
        {
            b.OpenElement(5, "div");
            b.AddAttribute(6, "class", "alert alert-warning");
            b.AddContent(7, L["Kurulum.YalnizYonetici"].Value);
            b.CloseElement();
            return;
        }

        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "calsalor-page-head");
        b.OpenElement(10, "div");
        b.OpenElement(11, "h1");
        b.AddAttribute(12, "class", "calsalor-page-title");
        b.AddMarkupContent(13, "<i class=\"bi bi-magic me-2 text-secondary\"></i>");
        b.AddContent(14, L["Kurulum.Baslik"].Value);
        b.CloseElement();
        b.OpenElement(16, "div");
        b.AddAttribute(17, "class", "calsalor-page-sub");
        b.AddContent(18, L["Kurulum.Alt"].Value);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenComponent<AjanSihirbaz>(20);
        b.AddComponentParameter(21, "Basliklar", _basliklar);
        b.AddComponentParameter(22, "Tamamlananlar", Tamamlananlar);
        b.AddComponentParameter(23, "Zorunlu", (Func<int, bool>)ZorunluMu);
        b.AddComponentParameter(24, "OnBitir", EventCallback.Factory.Create(this, BitirAsync));
        b.AddComponentParameter(25, "Adim", Adim);
        // Writing through the Adim setter means the furthest-step bookkeeping runs on every step
        // change made inside the wizard.
        b.AddComponentParameter(26, "AdimChanged", EventCallback.Factory.Create<int>(this, v => Adim = v));
        b.AddAttribute(27, "ChildContent", (RenderFragment<int>)AdimIcerigi);
        b.CloseComponent();
    }

    /// <summary>
    /// For the database and administrator steps the result mirrors their completion flags; every
    /// later step yields true.
    /// </summary>
    private bool ZorunluMu(int adim) => adim switch
    {
        0 => Sema.Hazir,
        1 => _yoneticiVar,
        _ => true,
    };

    private RenderFragment AdimIcerigi(int adim) => b =>
    {
        switch (adim)
        {
            case 0:
                BaglantiAdimi(b);
                break;
            case 1:
                YoneticiAdimi(b);
                break;
            case 2:
                LogoAdimi(b);
                break;
            case 3:
                EpostaAdimi(b);
                break;
            // Any index of 4 or above renders the licence step.
            default:
                LisansAdimi(b);
                break;
        }
    };

    private void BaglantiAdimi(RenderTreeBuilder b)
    {
        b.OpenComponent<AjanBaglantiAdimi>(28);
        // The connection step reports readiness by asking this page to re-read its state and
        // re-render, which re-reads Sema.Hazir for the step flags and the create button.
        b.AddComponentParameter(29, "OnHazir", EventCallback.Factory.Create(this, DurumOkuAsync));
        b.CloseComponent();
    }

    private void YoneticiAdimi(RenderTreeBuilder b)
    {
        b.OpenElement(30, "div");
        b.AddAttribute(31, "class", "ajan-adim");
        b.AddAttribute(32, "style", "max-width:560px");
        b.OpenElement(33, "p");
        b.AddAttribute(34, "class", "text-body-secondary");
        b.AddContent(35, L["Kurulum.Yonetici.Aciklama"].Value);
        b.CloseElement();
        if (_yoneticiVar)
        {
            b.OpenElement(36, "div");
            b.AddAttribute(37, "class", "alert alert-success py-2");
            b.AddMarkupContent(38, "<i class=\"bi bi-check-circle-fill me-1\"></i>");
            b.AddContent(39, L["Kurulum.Yonetici.Var"].Value);
            b.CloseElement();
        }
        else
        {
            b.OpenElement(40, "div");
            b.AddAttribute(41, "class", "row g-3");
            // Girdi uses sequence numbers sira through sira+12, so the calls are spaced 14 apart;
            // the last one starts at 70 and ends at 82, before the next element at 84.
            Girdi(b, 42, "col-12", "y-eposta", "Kurulum.Yonetici.Eposta", "email", "off",
                _yEposta, v => _yEposta = v);
            Girdi(b, 56, "col-sm-6", "y-p1", "Kurulum.Yonetici.Parola", "password", "new-password",
                _yParola, v => _yParola = v);
            Girdi(b, 70, "col-sm-6", "y-p2", "Kurulum.Yonetici.Tekrar", "password", "new-password",
                _yTekrar, v => _yTekrar = v);
            b.OpenElement(84, "div");
            b.AddAttribute(85, "class", "col-12 calsalor-hint");
            b.AddContent(86, L["Kurulum.Yonetici.Ipucu"].Value);
            b.CloseElement();
            b.OpenElement(88, "div");
            b.AddAttribute(89, "class", "col-12");
            b.OpenElement(90, "button");
            b.AddAttribute(91, "class", "btn btn-primary");
            b.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, YoneticiOlusturAsync));
            // The create button stays disabled until the schema is ready, because DurumOkuAsync
            // cannot look up existing users before then.
            b.AddAttribute(93, "disabled", !Sema.Hazir);
            b.AddMarkupContent(94, "<i class=\"bi bi-person-check me-1\"></i>");
            b.AddContent(95, L["Kurulum.Yonetici.Olustur"].Value);
            b.CloseElement();
            b.CloseElement();
            // Failures from DurumOkuAsync also land in _yHata, but they show here only while no
            // active administrator exists.
            if (_yHata != null)
            {
                b.OpenElement(96, "div");
                b.AddAttribute(97, "class", "col-12");
                b.OpenElement(98, "div");
                b.AddAttribute(99, "class", "alert alert-danger py-2 small mb-0");
                b.AddContent(100, _yHata);
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Renders one labelled input with manual two-way binding: the current value is formatted into
    /// the value attribute, and the change event passes the new text to ata.
    /// </summary>
    private void Girdi(RenderTreeBuilder b, int sira, string sinif, string id, string etiket,
        string tur, string otomatik, string? deger, Action<string?> ata)
    {
        b.OpenElement(sira, "div");
        b.AddAttribute(sira + 1, "class", sinif);
        b.OpenElement(sira + 2, "label");
        b.AddAttribute(sira + 3, "class", "form-label");
        b.AddAttribute(sira + 4, "for", id);
        b.AddContent(sira + 5, L[etiket].Value);
        b.CloseElement();
        b.OpenElement(sira + 6, "input");
        b.AddAttribute(sira + 7, "class", "form-control");
        b.AddAttribute(sira + 8, "id", id);
        b.AddAttribute(sira + 9, "type", tur);
        b.AddAttribute(sira + 10, "autocomplete", otomatik);
        b.AddAttribute(sira + 11, "value", BindConverter.FormatValue(deger));
        b.AddAttribute(sira + 12, "onchange", EventCallback.Factory.CreateBinder(this, ata, deger));
        // Tells the renderer that the onchange handler updates the value attribute, so the
        // browser's value and the stored field stay in step between renders.
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
    }

    private void LogoAdimi(RenderTreeBuilder b)
    {
        b.OpenElement(101, "p");
        b.AddAttribute(102, "class", "text-body-secondary");
        b.AddContent(103, L["Kurulum.Logo.Aciklama"].Value);
        b.CloseElement();
        // Shown when the Logo SQL side is ready but the write side is not.
        if (_logoHazir && !_yazimHazir)
        {
            b.OpenElement(104, "div");
            b.AddAttribute(105, "class", "alert alert-warning py-2 small");
            b.AddMarkupContent(106, "<i class=\"bi bi-exclamation-triangle me-1\"></i>");
            b.AddContent(107, L["Kurulum.Logo.YazimEksik"].Value);
            b.CloseElement();
        }
        b.OpenComponent<LogoBaglantiFormu>(108);
        // After a save, the page re-reads its state so the Logo step's flag and this warning
        // update.
        b.AddComponentParameter(109, "OnKaydedildi", EventCallback.Factory.Create(this, LogoKaydedildiAsync));
        b.CloseComponent();
    }

    private void EpostaAdimi(RenderTreeBuilder b)
    {
        b.OpenElement(110, "p");
        b.AddAttribute(111, "class", "text-body-secondary");
        b.AddContent(112, L["Kurulum.Eposta.Aciklama"].Value);
        b.CloseElement();
        b.OpenComponent<AjanEpostaPaneli>(114);
        b.CloseComponent();
    }

    private void LisansAdimi(RenderTreeBuilder b)
    {
        b.OpenElement(115, "p");
        b.AddAttribute(116, "class", "text-body-secondary");
        b.AddContent(117, L["Kurulum.Lisans.Aciklama"].Value);
        b.CloseElement();
        b.OpenElement(119, "div");
        b.AddAttribute(120, "style", "max-width:640px");
        b.OpenComponent<AjanLisansKarti>(121);
        b.AddComponentParameter(122, "Moduller", Sabitler.Moduller);
        b.CloseComponent();
        b.CloseElement();
        if (_bitirHata != null)
        {
            b.OpenElement(123, "div");
            b.AddAttribute(124, "class", "alert alert-danger py-2 mt-3");
            b.AddContent(125, _bitirHata);
            b.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Titles are resolved once; their order must match the switch in AdimIcerigi and the flags
        // in Tamamlananlar.
        _basliklar =
        [
            L["Kurulum.Adim.Veritabani"],
            L["Kurulum.Adim.Yonetici"],
            L["Kurulum.Adim.Logo"],
            L["Kurulum.Adim.Eposta"],
            L["Kurulum.Adim.Lisans"],
        ];
        var kimlik = await Auth.GetAuthenticationStateAsync();
        _admin = kimlik.User.IsInRole("Admin");
        await DurumOkuAsync();
    }

    private async Task DurumOkuAsync()
    {
        // Before the schema exists there is nothing to query, so the flags keep their previous
        // values, which are false on first load.
        if (!Sema.Hazir)
        {
            return;
        }
        try
        {
            var liste = await Kullanicilar.ListeleAsync(CancellationToken.None);
            // An administrator counts only if the account is active and holds the Admin role;
            // inactive admin accounts leave the step incomplete.
            _yoneticiVar = liste.Any(k => k.Roller.Contains("Admin") && k.AktifMi);
            var logo = await Ortam.LogoAsync(CancellationToken.None);
            _logoHazir = logo.SqlHazir;
            _yazimHazir = logo.YazimHazir;
        }
        catch (Exception ex)
        {
            // Any failure in the user or Logo lookup is reported through the administrator step's
            // error slot.
            _yHata = ex.Message;
        }
    }

    private async Task YoneticiOlusturAsync()
    {
        _yHata = null;
        // Passwords that are blank, whitespace-only or shorter than 10 characters are rejected; a
        // 9-character password stops here with the short-password message.
        if (string.IsNullOrWhiteSpace(_yParola) || _yParola.Length < 10)
        {
            _yHata = L["Kurulum.Yonetici.KisaParola"]; return;
        }
        if (_yParola != _yTekrar)
        {
            _yHata = L["Kurulum.Yonetici.Uyusmuyor"]; return;
        }
        try
        {
            // Saves a fixed user name "admin" with the Admin role and a hashed password; a null
            // email is stored as an empty string.
            await Kullanicilar.KaydetAsync(new CalsalorKullanici
            {
                KullaniciAdi = "admin",
                AdSoyad = L["Kurulum.Yonetici.Ad"],
                Eposta = _yEposta?.Trim() ?? "",
                ParolaOzeti = CalsalorKimlikServisi.ParolaOzetle(_yParola),
                Roller = ["Admin"],
                ParolaDegismeli = false,
            });
            // The passwords are cleared only after a successful save. The state is then re-read so
            // _yoneticiVar turns true and the form gives way to the success message.
            _yParola = _yTekrar = null;
            await DurumOkuAsync();
        }
        catch (Exception ex)
        {
            _yHata = ex.Message;
        }
    }

    private async Task LogoKaydedildiAsync()
    {
        await DurumOkuAsync();
    }

    private async Task BitirAsync()
    {
        _bitirHata = null;
        try
        {
            // Marks setup complete, then prepares the standard accounts. A failure in either keeps
            // the page open and shows its message under the licence step.
            await Durum.TamamlaAsync(CancellationToken.None);
            await Kimlik.StandartHesaplariHazirlaAsync();
            // The forced reload reloads the whole app in the browser. A non-admin, such as an
            // anonymous first-run visitor, is sent to the login page once setup reports complete,
            // while an admin goes to the home page.
            Nav.NavigateTo(Durum.Tamam && !_admin ? "/giris" : "/", forceLoad: true);
        }
        catch (Exception ex)
        {
            _bitirHata = ex.Message;
        }
    }
}
