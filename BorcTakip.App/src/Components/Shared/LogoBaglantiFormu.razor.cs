/*
 * Renders a settings form that gathers a SQL connection, a user name, a password, a Lisansor value
 * and a worker path. It either saves them as LogoAyarlari through the injected AjanAyarlari store
 * or uses them for a trial login. OnInitializedAsync loads the stored settings first. It marks
 * which secrets are already stored without putting them back into the inputs, and fills the firm
 * picker from the saved connection. KaydetAsync and GirisiDeneAsync both build their value through
 * Birlesik, which keeps the stored secret wherever an input was left empty. In demo mode only an
 * info note renders and nothing is loaded.
 */
using BorcTakip.Core.Logo;
using static BorcTakip.Core.Logo.LogoKesif;
using BorcTakip.Core.Tanimlar;
using Erp.Ajan.Ayarlar;
using Erp.Logo;
using Calsalor.Blazor.Data;
using BorcTakip.Core.Calisma;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using BorcTakip.App.Resources;

namespace BorcTakip.App.Components.Shared;

public class LogoBaglantiFormu : ComponentBase
{
    /// <summary>
    /// True when the stored SQL connection string carries a password. It is passed to the
    /// connection builder as PasswordMasked because _parca itself never holds that password.
    /// </summary>
    private bool _parolaKayitli;
    /// <summary>
    /// True when the stored LogoParola is non-empty. It shows the "saved" mark under the empty
    /// password input.
    /// </summary>
    private bool _logoParolaKayitli;
    /// <summary>
    /// True when the stored LoginUzantisi is non-empty. It shows the "saved" mark next to the
    /// Lisansor hint.
    /// </summary>
    private bool _lisansorKayitli;
    /// <summary>
    /// Set for the duration of KaydetAsync. It disables both the save button and the login-test
    /// button.
    /// </summary>
    private bool _mesgul;
    /// <summary>
    /// Set for the duration of GirisiDeneAsync. It swaps the plug icon for a spinner and disables
    /// the test button.
    /// </summary>
    private bool _deniyor;
    /// <summary>
    /// Error text from the last save or test. Each action clears it on entry.
    /// </summary>
    private string? _hata;
    /// <summary>
    /// Success text from the last save or test. Each action clears it on entry.
    /// </summary>
    private string? _mesaj;

    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Demo mode returns right after the note, so none of the form below is built. This matches
        // OnInitializedAsync, which loads nothing in demo mode either.
        if (Ortam.Demo)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "alert alert-info d-flex gap-2 mb-0");
            __builder.AddAttribute(2, "data-testid", "logo-demo");
            __builder.AddMarkupContent(3, "<i class=\"bi bi-info-circle\"></i>");
            __builder.OpenElement(4, "span");
            __builder.AddContent(5, L["Demo.LogoNotu"]);
            __builder.CloseElement();
            __builder.CloseElement();
            return;
        }
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "row g-4");
        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "col-xl-7");
        __builder.OpenElement(10, "h4");
        __builder.AddAttribute(11, "class", "ajan-alt-baslik");
        __builder.AddContent(12, L["Logo.Veritabani"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\r\n        ");
        // The shared connection builder edits _parca two-way. TestFunc probes the given parts
        // directly. DiscoverFunc lists databases from ForDiscovery(p). Both pass a default
        // cancellation token, so neither call can be cancelled from this form.
        __builder.OpenComponent<CalsalorConnectionBuilder>(14);
        __builder.AddComponentParameter(15, "TestFunc", new global::System.Func<SqlConnectionParts, global::System.Threading.Tasks.Task<CalsalorConnectionTestResult>>((SqlConnectionParts p) => {
        return SqlConnectionProbe.TestAsync(p, default(global::System.Threading.CancellationToken));
    } ));
        __builder.AddComponentParameter(16, "DiscoverFunc", new global::System.Func<SqlConnectionParts, global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<string>>>((SqlConnectionParts p) => {
        return SqlConnectionProbe.ListDatabasesAsync(SqlConnectionProbe.ForDiscovery(p), default(global::System.Threading.CancellationToken));
    } ));
        // Tells the builder that a password is already stored, even though the bound _parca has
        // its password cleared.
        __builder.AddComponentParameter(17, "PasswordMasked", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_parolaKayitli));
        __builder.AddComponentParameter(18, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<SqlConnectionParts>(_parca));
        __builder.AddComponentParameter(19, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<SqlConnectionParts>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<SqlConnectionParts>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, new global::System.Action<SqlConnectionParts>((SqlConnectionParts __value) => {
        _parca = __value;
        return;
    } ), _parca))));
        __builder.CloseComponent();
        __builder.AddMarkupContent(20, "\r\n        ");
        __builder.OpenElement(21, "div");
        __builder.AddAttribute(22, "class", "calsalor-hint mt-2");
        __builder.AddMarkupContent(23, "<i class=\"bi bi-shield-lock me-1\"></i>");
        __builder.AddContent(24, L["Logo.SaltOkur"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(25, "\r\n        ");
        __builder.OpenElement(26, "details");
        __builder.AddAttribute(27, "class", "mt-2");
        __builder.AddAttribute(28, "data-testid", "salt-okur-betik");
        __builder.OpenElement(29, "summary");
        __builder.AddAttribute(30, "class", "small fw-semibold");
        __builder.AddContent(31, L["Logo.Betik.Baslik"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(32, "\r\n            ");
        __builder.OpenElement(33, "p");
        __builder.AddAttribute(34, "class", "calsalor-hint mt-2 mb-2");
        __builder.AddContent(35, L["Logo.Betik.Ipucu"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(36, "\r\n            ");
        __builder.OpenElement(37, "pre");
        __builder.AddAttribute(38, "class", "bt-betik");
        __builder.OpenElement(39, "code");
        // Static script text shown for a database administrator to run by hand. It creates a login
        // with db_datareader and denies write rights. The bracketed placeholders must be replaced
        // before running, and nothing in this component executes it.
        __builder.AddContent(40, "-- Borç Takip: Logo veritabanı için salt-okur kullanıcı (DBA çalıştırır)\r\n-- <LOGO_DB> ve parolayı değiştirin. Windows hesabı kullanacaksanız CREATE LOGIN ... FROM WINDOWS.\r\nUSE [master];\r\nCREATE LOGIN [borctakip_okur] WITH PASSWORD = N\'<GÜÇLÜ_PAROLA>\', CHECK_POLICY = ON;\r\nGO\r\nUSE [<LOGO_DB>];\r\nCREATE USER [borctakip_okur] FOR LOGIN [borctakip_okur];\r\nALTER ROLE [db_datareader] ADD MEMBER [borctakip_okur];\r\n-- Yazma yetkisi YOK: INSERT/UPDATE/DELETE/DDL verilmez.\r\nDENY INSERT, UPDATE, DELETE, ALTER, EXECUTE TO [borctakip_okur];\r\nGO");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(41, "\r\n    ");
        __builder.OpenElement(42, "div");
        __builder.AddAttribute(43, "class", "col-xl-5");
        __builder.OpenElement(44, "h4");
        __builder.AddAttribute(45, "class", "ajan-alt-baslik");
        __builder.AddContent(46, L["Logo.Yazim"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(47, "\r\n        ");
        __builder.OpenElement(48, "p");
        __builder.AddAttribute(49, "class", "calsalor-hint");
        __builder.AddContent(50, L["Logo.Yazim.Ipucu"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(51, "\r\n        ");
        __builder.OpenElement(52, "div");
        __builder.AddAttribute(53, "class", "row g-3");
        __builder.OpenElement(54, "div");
        __builder.AddAttribute(55, "class", "col-sm-6");
        __builder.OpenElement(56, "label");
        __builder.AddAttribute(57, "class", "form-label");
        __builder.AddAttribute(58, "for", "logo-kullanici");
        __builder.AddContent(59, L["Logo.Kullanici"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(60, "\r\n                ");
        __builder.OpenElement(61, "input");
        __builder.AddAttribute(62, "class", "form-control");
        __builder.AddAttribute(63, "id", "logo-kullanici");
        __builder.AddAttribute(64, "autocomplete", "off");
        __builder.AddAttribute(65, "maxlength", "64");
        // Updated only on the change event, so the test button's disabled state follows once the
        // field loses focus.
        __builder.AddAttribute(66, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_kullanici, global::System.Globalization.CultureInfo.InvariantCulture));
        __builder.AddAttribute(67, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, new global::System.Action<string>((string __value) => {
        _kullanici = __value;
        return;
    } ), _kullanici, global::System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(68, "\r\n            ");
        __builder.OpenElement(69, "div");
        __builder.AddAttribute(70, "class", "col-sm-6");
        __builder.OpenElement(71, "label");
        __builder.AddAttribute(72, "class", "form-label");
        __builder.AddAttribute(73, "for", "logo-parola");
        __builder.AddContent(74, L["Logo.Parola"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(75, "\r\n                ");
        __builder.OpenElement(76, "input");
        __builder.AddAttribute(77, "class", "form-control");
        __builder.AddAttribute(78, "id", "logo-parola");
        __builder.AddAttribute(79, "type", "password");
        __builder.AddAttribute(80, "autocomplete", "new-password");
        __builder.AddAttribute(81, "maxlength", "128");
        // Never pre-filled from storage, and reset to an empty string after a successful save. An
        // empty value means the stored LogoParola is kept.
        __builder.AddAttribute(82, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_parola, global::System.Globalization.CultureInfo.InvariantCulture));
        __builder.AddAttribute(83, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, new global::System.Action<string>((string __value) => {
        _parola = __value;
        return;
    } ), _parola, global::System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        // Shown only when a LogoParola is already stored, because the input itself stays empty.
        if (_logoParolaKayitli)
        {
            __builder.OpenElement(84, "div");
            __builder.AddAttribute(85, "class", "calsalor-hint");
            __builder.AddMarkupContent(86, "<i class=\"bi bi-check-circle me-1\"></i>");
            __builder.AddContent(87, L["Logo.Kayitli"]);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(88, "\r\n            ");
        __builder.OpenElement(89, "div");
        __builder.AddAttribute(90, "class", "col-12");
        __builder.OpenElement(91, "label");
        __builder.AddAttribute(92, "class", "form-label");
        __builder.AddAttribute(93, "for", "logo-lisansor");
        __builder.AddContent(94, L["Logo.Lisansor"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(95, "\r\n                ");
        __builder.OpenElement(96, "input");
        __builder.AddAttribute(97, "class", "form-control font-monospace");
        __builder.AddAttribute(98, "id", "logo-lisansor");
        __builder.AddAttribute(99, "type", "password");
        __builder.AddAttribute(100, "autocomplete", "off");
        // Masked like a password. Birlesik trims this value, and whitespace-only input keeps the
        // stored LoginUzantisi.
        __builder.AddAttribute(101, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_lisansor, global::System.Globalization.CultureInfo.InvariantCulture));
        __builder.AddAttribute(102, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, new global::System.Action<string>((string __value) => {
        _lisansor = __value;
        return;
    } ), _lisansor, global::System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(103, "\r\n                ");
        __builder.OpenElement(104, "div");
        __builder.AddAttribute(105, "class", "calsalor-hint");
        __builder.AddContent(106, L["Logo.Lisansor.Ipucu"]);
        if (_lisansorKayitli)
        {
            __builder.OpenElement(107, "span");
            __builder.AddAttribute(108, "class", "ms-1 text-success");
            __builder.AddMarkupContent(109, "<i class=\"bi bi-check-circle me-1\"></i>");
            __builder.AddContent(110, L["Logo.Kayitli"]);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(111, "\r\n            ");
        __builder.OpenElement(112, "div");
        __builder.AddAttribute(113, "class", "col-12");
        __builder.OpenElement(114, "details");
        __builder.OpenElement(115, "summary");
        __builder.AddAttribute(116, "class", "small fw-semibold");
        __builder.AddContent(117, L["Logo.Gelismis"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(118, "\r\n                    ");
        __builder.OpenElement(119, "label");
        __builder.AddAttribute(120, "class", "form-label mt-2");
        __builder.AddAttribute(121, "for", "logo-worker");
        __builder.AddContent(122, L["Logo.WorkerYolu"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(123, "\r\n                    ");
        __builder.OpenElement(124, "input");
        __builder.AddAttribute(125, "class", "form-control");
        __builder.AddAttribute(126, "id", "logo-worker");
        __builder.AddAttribute(127, "maxlength", "260");
        // Loaded from storage and saved exactly as typed, with no fallback. Clearing this field
        // stores an empty worker path.
        __builder.AddAttribute(128, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_workerYolu, global::System.Globalization.CultureInfo.InvariantCulture));
        __builder.AddAttribute(129, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, new global::System.Action<string>((string __value) => {
        _workerYolu = __value;
        return;
    } ), _workerYolu, global::System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(130, "\r\n                    ");
        __builder.OpenElement(131, "div");
        __builder.AddAttribute(132, "class", "calsalor-hint");
        __builder.AddContent(133, L["Logo.WorkerYolu.Ipucu"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(134, "\r\n    ");
        __builder.OpenElement(135, "div");
        __builder.AddAttribute(136, "class", "col-12 d-flex align-items-center flex-wrap gap-2");
        __builder.OpenElement(137, "button");
        __builder.AddAttribute(138, "class", "btn btn-primary");
        __builder.AddAttribute(139, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<global::System.Threading.Tasks.Task>(KaydetAsync)));
        // Save needs both Server and Database non-blank and no save already running. It does not
        // check _deniyor, so a save can start while a login test is in progress.
        __builder.AddAttribute(140, "disabled", _mesgul || string.IsNullOrWhiteSpace(_parca.Server) || string.IsNullOrWhiteSpace(_parca.Database));
        __builder.AddMarkupContent(141, "<i class=\"bi bi-check2 me-1\"></i>");
        __builder.AddContent(142, L["Ortak.Kaydet"]);
        __builder.CloseElement();
        // The picker appears only when firms were listed at load time. Otherwise the test uses
        // _testFirma as it stands, 1 by default.
        if (_firmalar.Count > 0)
        {
            __builder.OpenElement(143, "select");
            __builder.AddAttribute(144, "class", "form-select w-auto");
            __builder.AddAttribute(145, "aria-label", L["Logo.Firma"]);
            __builder.AddAttribute(146, "value", _testFirma);
            __builder.AddAttribute(147, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (global::Microsoft.AspNetCore.Components.ChangeEventArgs e) => {
        // Option values are the firm numbers, so selecting the option for firm 7 yields "7", which
        // parses back to 7.
        _testFirma = int.Parse((string)e.Value);
        return;
    } ));
            foreach (Firma b in _firmalar)
            {
                __builder.OpenElement(148, "option");
                __builder.AddAttribute(149, "value", b.No);
                // The number is padded to three digits, so firm 5 named Merkez shows as "005 ·
                // Merkez".
                __builder.AddContent(150, (global::System.Object)$"{b.No:000} · {b.Ad}");
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.OpenElement(151, "button");
        __builder.AddAttribute(152, "class", "btn btn-outline-primary");
        __builder.AddAttribute(153, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<global::System.Threading.Tasks.Task>(GirisiDeneAsync)));
        // The test needs a user name and is blocked while a save or another test is running.
        __builder.AddAttribute(154, "disabled", _mesgul || _deniyor || string.IsNullOrWhiteSpace(_kullanici));
        __builder.AddAttribute(155, "data-testid", "logo-giris-dene");
        if (_deniyor)
        {
            __builder.AddMarkupContent(156, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
        }
        else
        {
            __builder.AddMarkupContent(157, "<i class=\"bi bi-plug me-1\"></i>");
        }
        __builder.AddContent(158, L["Logo.GirisiDene"]);
        __builder.CloseElement();
        // The success and error spans are independent. Both can show if a save succeeded but the
        // OnKaydedildi callback then threw.
        if (_mesaj is not null)
        {
            __builder.OpenElement(159, "span");
            __builder.AddAttribute(160, "class", "small text-success");
            __builder.AddMarkupContent(161, "<i class=\"bi bi-check-circle-fill me-1\"></i>");
            __builder.AddContent(162, _mesaj);
            __builder.CloseElement();
        }
        if (_hata is not null)
        {
            __builder.OpenElement(163, "span");
            __builder.AddAttribute(164, "class", "small text-danger text-break");
            __builder.AddMarkupContent(165, "<i class=\"bi bi-x-circle-fill me-1\"></i>");
            __builder.AddContent(166, _hata);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }
    [Parameter]
    public EventCallback OnKaydedildi { get; set; }
    /// <summary>
    /// Loads stored settings once. In demo mode it returns before touching storage, so the field
    /// defaults remain.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (Ortam.Demo) return;
        LogoAyarlari a = await LogoAyarlari.OkuAsync(Ayarlar);
        _kayitli = a;
        // Only the user name and worker path are copied into inputs. The secrets are reduced to
        // the "saved" flags below.
        _kullanici = _kayitli.LogoKullanici;
        _workerYolu = _kayitli.WorkerYolu;
        _logoParolaKayitli = !string.IsNullOrEmpty(_kayitli.LogoParola);
        _lisansorKayitli = !string.IsNullOrEmpty(_kayitli.LoginUzantisi);
        // The connection string is parsed only when the stored settings report SqlHazir. Otherwise
        // _parca keeps its localhost default.
        if (_kayitli.SqlHazir)
        {
            var p = ConnectionStringBuilder.Parse(_kayitli.SqlBaglanti);
            // The password is removed from the bound parts so it never reaches the form.
            // _parolaKayitli records that one existed, and Birlesik restores it on save.
            _parca = p with { Password = null };
            _parolaKayitli = !string.IsNullOrEmpty(p.Password);
            // Any failure while listing firms leaves _firmalar as the empty array, so the picker
            // stays hidden and loading still completes.
            try
            {
                _firmalar = await LogoKesif.FirmalarAsync(_kayitli.SqlBaglanti, CancellationToken.None);
                // Defaults the test firm to the first listed one.
                if (_firmalar.Count > 0) _testFirma = _firmalar[0].No;
            }
            catch { }
        }
    }
    /// <summary>Ortak formdaki bağlantı + giriş alanlarından kaydedilecek ayar değerini kurar.</summary>
    private LogoAyarlari Birlesik()
    {
        // Builds the settings value to save or test from the inputs, falling back to stored
        // secrets where an input is empty.
        SqlConnectionParts parca = _parca;
        // If the password box is empty but a password was stored, the stored one is reparsed and
        // put back. For example, editing only the server keeps the old password in the composed
        // string.
        if (string.IsNullOrEmpty(parca.Password) && _parolaKayitli && _kayitli.SqlHazir)
            parca = parca with { Password = ConnectionStringBuilder.Parse(_kayitli.SqlBaglanti).Password };
        // Composes the connection string from the merged parts.
        string sqlBaglanti = Calsalor.Blazor.Data.ConnectionStringBuilder.Compose(parca);

        // The user name is taken as typed. LogoParola falls back when empty, LoginUzantisi falls
        // back when blank and is trimmed otherwise, and the worker path is passed unchanged.
        return new LogoAyarlari(sqlBaglanti, _kullanici,
            string.IsNullOrEmpty(_parola) ? _kayitli.LogoParola : _parola,
            string.IsNullOrWhiteSpace(_lisansor) ? _kayitli.LoginUzantisi : _lisansor.Trim(),
            _workerYolu);
    }
    /// <summary>
    /// Tests a login with the current, possibly unsaved, inputs merged with stored secrets. It does
    /// not write anything to storage.
    /// </summary>
    private async Task GirisiDeneAsync()
    {
        _deniyor = true;
        _hata = null;
        _mesaj = null;
        try
        {
         ILobjectsBaglantiTesti t = Tester;
         // The test targets the selected firm with period (Donem) fixed at 1, turned into a
         // connection setting through Baglanti.
         LogoBaglantiAyari k = Birlesik().Baglanti(new KapamaTanimi { Firma = _testFirma, Donem = 1 });
         var r = await t.TestAsync(k);
         // On success, the firm count returned fills the localized message. Three firms would put
         // 3 into the format placeholder.
         if (r.Basarili) _mesaj = string.Format(L["Logo.GirisTamam"].Value, r.Firmalar.Count);
         else _hata = r.Neden;
        }
        catch (Exception ex)
        {
            // Thrown errors are shown by their message instead of escaping the click handler.
            _hata = ex.Message;
        }
        finally
        {
            // Cleared in finally so the button always re-enables and the icon returns, whatever
            // the outcome.
            _deniyor = false;
        }
    }
    /// <summary>
    /// Saves the merged settings, then reloads them so the "saved" flags reflect what storage
    /// actually holds rather than what was typed.
    /// </summary>
    private async Task KaydetAsync()
    {
        _mesgul = true;
        _mesaj = null;
        _hata = null;
        try
        {
             // Birlesik runs before the write, so empty secret inputs save the previously stored
             // values instead of blanks.
             await Birlesik().YazAsync(Ayarlar);
            _kayitli = await LogoAyarlari.OkuAsync(Ayarlar);
            // Reparses the reloaded connection string to decide whether a SQL password is now
            // stored.
            _parolaKayitli = !string.IsNullOrEmpty(ConnectionStringBuilder.Parse(_kayitli.SqlBaglanti).Password);
            _logoParolaKayitli = !string.IsNullOrEmpty(_kayitli.LogoParola);
            _lisansorKayitli = !string.IsNullOrEmpty(_kayitli.LoginUzantisi);
            // Clears the secret inputs after saving, so they show as empty with a "saved" mark
            // instead of echoing the value.
            _parola = _lisansor = "";
            _mesaj = L["Ortak.Kaydedildi"];
            // The parent is notified only after the write and reload succeed. If the callback
            // throws, its message is shown as the error.
            await OnKaydedildi.InvokeAsync();
        }
        catch (Exception ex)
        {
            _hata = ex.Message;
        }
        finally
        {
            // Cleared in finally so both buttons re-enable after success or failure.
            _mesgul = false;
        }
    }
    [Inject]
    private IKapamaOrtami Ortam { get; set; } = null!;
    [Inject]
    private ILobjectsBaglantiTesti Tester { get; set; } = null!;
    [Inject]
    private AjanAyarlari Ayarlar { get; set; } = null!;
    [Inject]
    private IStringLocalizer<AppStrings> L { get; set; } = null!;
    /// <summary>
    /// Pre-fills the server with localhost until stored parts replace it in OnInitializedAsync.
    /// </summary>
    private SqlConnectionParts _parca = SqlConnectionParts.Empty with { Server = "localhost" };
    private string _kullanici = "";
    private string _parola = "";
    private string _lisansor = "";
    private string _workerYolu = "";
    /// <summary>
    /// An all-empty placeholder until loading finishes. Birlesik's fallbacks read empty strings
    /// from it before then and in demo mode.
    /// </summary>
    private LogoAyarlari _kayitli = new("", "", "", "", "");
    /// <summary>
    /// Firm used by the login test. It stays 1 when no firms could be listed.
    /// </summary>
    private int _testFirma = 1;
    /// <summary>
    /// Empty until firms are listed, which keeps the picker hidden.
    /// </summary>
    private IReadOnlyList<Firma> _firmalar = Array.Empty<Firma>();
}
