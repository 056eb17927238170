/*
 * Lets the user set a shared SQL Server connection, saves it, then installs the agent schema and
 * raises OnHazir once that succeeds. OnInitialized turns a saved, non-configuration connection
 * string into editable parts and records whether it held a password. Rendering shows either the
 * masked configured string or the connection builder, whose test and database-discovery delegates
 * call SqlConnectionProbe and whose edits are written back into _parca. KaydetAsync checks the
 * parts, restores a kept password, saves the composed string, runs Sema.KurAsync and puts any
 * failure in _hata for display.
 */
using Erp.Ajan.Veri;
using Calsalor.Blazor;
using Calsalor.Blazor.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Erp.Ajan.Blazor;

/// <summary>
/// Paylaşılan bir SQL Server'a bağlanır ve ajan şemasını kurar.
/// </summary>
/// <remarks>
/// <para>
/// Bağlantı dizesi standart ADO.NET parçalarına ayrılır ve parça parça düzenlenir
/// (<see cref="ConnectionStringBuilder"/>).
/// </para>
/// <para>
/// Kayıtlı bir bağlantı düzenlenirken parola boş bırakılırsa kayıtlı parola korunur;
/// <see cref="_parolaKayitli"/> bunu tutar.
/// </para>
/// </remarks>
public class AjanBaglantiAdimi : ComponentBase
{
    [Inject]
    private AjanSemaKurucu Sema { get; set; } = null!;
    [Inject]
    private DosyaAjanBaglanti Baglanti { get; set; } = null!;

    [Inject]
    private IStringLocalizer<Resources.AjanMetinleri> L { get; set; } = null!;

    /// <summary>
    /// Defaults are server "localhost" and an empty database, so until a database is picked, saving
    /// stops with the missing-fields message.
    /// </summary>
    private SqlConnectionParts _parca = SqlConnectionParts.Empty with { Server = "localhost", Database = "" };
    /// <summary>
    /// While true, the button is disabled and shows a spinner instead of its icon, which blocks a
    /// second click during KaydetAsync.
    /// </summary>
    private bool _mesgul;
    private bool _parolaKayitli;
    private string? _hata;

    /// <summary>
    /// Raised only after the schema install reports success.
    /// </summary>
    [Parameter] public EventCallback OnHazir { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "ajan-adim");

        b.OpenElement(2, "p");
        b.AddAttribute(3, "class", "text-body-secondary");
        b.AddContent(4, L["Baglanti.Aciklama"].Value);
        b.CloseElement();

        // A connection from configuration is read-only here: only its masked form is shown, and
        // the button then only installs the schema.
        if (Baglanti.YapilandirmadanGeliyor)
        {
            b.OpenElement(5, "div");
            b.AddAttribute(6, "class", "alert alert-info py-2");
            b.AddMarkupContent(7, "<i class=\"bi bi-info-circle me-1\"></i>");
            b.AddContent(8, L["Baglanti.Yapilandirmada"].Value);
            b.OpenElement(9, "div");
            b.AddAttribute(10, "class", "font-monospace small mt-1 text-break");
            b.AddContent(11, ConnectionStringBuilder.Mask(Baglanti.BaglantiDizesi));
            b.CloseElement();
            b.CloseElement();
        }
        else
        {
            if (Baglanti.Bozuk)
            {
                b.OpenElement(12, "div");
                b.AddAttribute(13, "class", "alert alert-warning py-2");
                b.AddContent(14, L["Baglanti.Bozuk"].Value);
                b.CloseElement();
            }

            b.OpenComponent<CalsalorConnectionBuilder>(15);
            b.AddComponentParameter(16, "TestFunc",
                new Func<SqlConnectionParts, Task<CalsalorConnectionTestResult>>(
                    p => SqlConnectionProbe.TestAsync(p, CancellationToken.None)));
            // Database listing probes with ForDiscovery(p) rather than the parts exactly as
            // entered.
            b.AddComponentParameter(17, "DiscoverFunc",
                new Func<SqlConnectionParts, Task<IReadOnlyList<string>>>(
                    p => SqlConnectionProbe.ListDatabasesAsync(SqlConnectionProbe.ForDiscovery(p), CancellationToken.None)));
            b.AddComponentParameter(18, "PasswordMasked", _parolaKayitli);
            b.AddComponentParameter(19, "Value", _parca);
            b.AddComponentParameter(20, "ValueChanged",
                EventCallback.Factory.Create<SqlConnectionParts>(this, v => { _parca = v; }));
            b.CloseComponent();

            b.OpenElement(21, "div");
            b.AddAttribute(22, "class", "calsalor-hint mt-1");
            b.AddContent(23, L["Baglanti.YeniDb"].Value);
            b.CloseElement();
        }

        b.OpenElement(24, "div");
        b.AddAttribute(25, "class", "d-flex flex-wrap align-items-center gap-2 mt-3");

        b.OpenElement(26, "button");
        b.AddAttribute(27, "class", "btn btn-primary");
        b.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KaydetAsync));
        b.AddAttribute(29, "disabled", _mesgul);
        if (_mesgul)
        {
            b.AddMarkupContent(30, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
        }
        else
        {
            b.AddMarkupContent(31, "<i class=\"bi bi-database-check me-1\"></i>");
        }
        b.AddContent(32, Baglanti.YapilandirmadanGeliyor ? L["Baglanti.SemaKur"].Value : L["Baglanti.KaydetKur"].Value);
        b.CloseElement();

        if (Sema.Hazir)
        {
            b.OpenElement(33, "span");
            b.AddAttribute(34, "class", "text-success small");
            b.AddMarkupContent(35, "<i class=\"bi bi-check-circle-fill me-1\"></i>");
            b.AddContent(36, L["Baglanti.Hazir"].Value);
            b.CloseElement();
        }

        if (_hata != null)
        {
            b.OpenElement(37, "span");
            b.AddAttribute(38, "class", "text-danger small text-break");
            b.AddContent(39, _hata);
            b.CloseElement();
        }

        b.CloseElement();
        b.CloseElement();
    }

    protected override void OnInitialized()
    {
        // A blank saved string, or one from configuration, leaves the default parts in place.
        if (!string.IsNullOrWhiteSpace(Baglanti.BaglantiDizesi) && !Baglanti.YapilandirmadanGeliyor)
        {
            _parca = ConnectionStringBuilder.Parse(Baglanti.BaglantiDizesi);
            // Remembers that a password was stored, so KaydetAsync can bring it back if the field
            // is later left empty.
            _parolaKayitli = !string.IsNullOrEmpty(_parca.Password);
        }
    }

    private async Task KaydetAsync()
    {
        _mesgul = true;
        _hata = null;
        try
        {
            if (!Baglanti.YapilandirmadanGeliyor)
            {
                // For example, server "localhost" with database "" sets Baglanti.Eksik and
                // returns; the finally block still clears _mesgul.
                if (string.IsNullOrWhiteSpace(_parca.Server) || string.IsNullOrWhiteSpace(_parca.Database))
                {
                    _hata = L["Baglanti.Eksik"];
                    return;
                }

                var tam = _parca;

                // An empty password plus a stored one means the saved string is parsed again and
                // its password reused, so changing the server alone keeps the old password.
                if (string.IsNullOrEmpty(tam.Password) && _parolaKayitli)
                {
                    tam = tam with { Password = ConnectionStringBuilder.Parse(Baglanti.BaglantiDizesi!).Password };
                }

                // Saving happens before the install, so a failed install still leaves the new
                // connection string saved.
                Baglanti.Kaydet(ConnectionStringBuilder.Compose(tam));
            }

            // On false, the component stays on this step and shows Sema.SonHata; on true, OnHazir
            // runs and the method returns.
            if (await Sema.KurAsync(CancellationToken.None))
            {
                await OnHazir.InvokeAsync();
                return;
            }

            _hata = Sema.SonHata;
        }
        catch (Exception ex)
        {
            // Exceptions from parsing, saving, installing or OnHazir are shown as their message
            // instead of being thrown.
            _hata = ex.Message;
        }
        finally
        {
            _mesgul = false;
        }
    }
}
