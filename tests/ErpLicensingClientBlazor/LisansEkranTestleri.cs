/*
 * Renders the Blazor licensing UI with bUnit. It covers the status chip, which follows a gate
 * whose state the test controls, and the offline license page, which downloads a request file
 * through JS interop and refuses an upload it cannot verify. The constructor registers the UI
 * services and the options, whose offline file lies in a per-test temp folder. Dispose disposes
 * the context before deleting that folder.
 */
using System.Text;
using Bunit;
using Erp.Licensing.Client;
using Erp.Licensing.Client.Blazor;
using Erp.Licensing.Client.Gate;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using ObtaZa.Core.Api;
using Xunit;

namespace BorcTakip.Tests.ErpLicensingClientBlazor;

public class LisansEkranTestleri : IDisposable
{
    private static readonly DateTimeOffset T0 = new(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);
    private readonly string _klasor = Directory.CreateTempSubdirectory("lisans-ui-").FullName;
    private readonly BunitContext _ctx = new();

    public LisansEkranTestleri()
    {
        _ctx.Services.AddErpLicensingUi();
        _ctx.Services.AddSingleton(new ErpLicensingOptions
        {
            ServerUrl = "http://127.0.0.1:9/", ProductCode = "BORC", CihazAdi = "PC1",
            OfflineLicenseFile = Path.Combine(_klasor, "cevrimdisi.obtaza"),
        });
    }

    public void Dispose()
    {
        _ctx.Dispose();
        Directory.Delete(_klasor, true);
    }

    /// <summary>Durumu testin verdiği kapı.</summary>
    private sealed class Kapi(LicenseStatus durum) : ILicenseGate
    {
        public event EventHandler<LicenseStatus>? StateChanged;
        /// <summary>
        /// Degistir only raises StateChanged, while GetStateAsync keeps returning the constructor's
        /// status, so the chip can change only from the event argument.
        /// </summary>
        public void Degistir(LicenseStatus yeni) => StateChanged?.Invoke(this, yeni);
        public Task<LicenseStatus> GetStateAsync(CancellationToken ct = default) => Task.FromResult(durum);
        public Task RequireAsync(string moduleCode, CancellationToken ct = default) => Task.CompletedTask;
        public Task<LicenseStatus> ConsumeAsync(string counter, long units, CancellationToken ct = default) => Task.FromResult(durum);
        public Task<LicenseStatus> RefreshAsync(CancellationToken ct = default) => Task.FromResult(durum);
    }

    [Fact]
    public void Durum_cipi_kapinin_durumunu_gosterir_ve_degisince_yenilenir()
    {
        var kapi = new Kapi(LicenseStatus.Yok(T0, "reddedildi"));
        _ctx.Services.AddSingleton<ILicenseGate>(kapi);
        var cip = _ctx.Render<LisansCipi>();

        var a = cip.Find("a");
        Assert.Contains("calsalor-lisans-cip--kilit", a.ClassName);
        Assert.Equal("Lisans yok", a.TextContent.Trim());

        kapi.Degistir(new LicenseStatus(LicenseState.Grace, LicenseSource.Cache, null, null, T0, T0.AddMinutes(90), null));
        // The event re-renders asynchronously, hence WaitForAssertion. Ninety minutes of grace
        // appear in the title as one hour and thirty minutes.
        cip.WaitForAssertion(() => Assert.Contains("calsalor-lisans-cip--uyari", cip.Find("a").ClassName));
        Assert.Equal("Ek süre · 1 sa 30 dk kaldı", cip.Find("a").GetAttribute("title"));

        kapi.Degistir(new LicenseStatus(LicenseState.Valid, LicenseSource.Server, null, null, T0, null, null));
        // A Valid state renders no link at all, so the chip disappears.
        cip.WaitForAssertion(() => Assert.Empty(cip.FindAll("a")));
        // SureMetni shows only the two largest units, dropping the 30 minutes from 1 day 5 h 30
        // min. A 20-second span still shows one minute rather than zero.
        Assert.Equal("1 gün 5 sa", LisansGorunum.SureMetni(new TimeSpan(1, 5, 30, 0), "gün", "sa", "dk"));
        Assert.Equal("1 dk", LisansGorunum.SureMetni(TimeSpan.FromSeconds(20), "gün", "sa", "dk"));
    }

    [Fact]
    public void Cevrimdisi_sayfa_istek_dosyasini_indirir_bozuk_lisansi_reddeder()
    {
        // The interop stub matches any arguments and records each call. The first argument is the
        // file name and the second is the base64 content.
        var indir = _ctx.JSInterop.SetupVoid("obtazaIndir", _ => true);
        var sayfa = _ctx.Render<CevrimdisiLisans>();

        sayfa.Find("button").Click();
        var cagri = Assert.Single(indir.Invocations);
        // The name is built from the options' product code and device name.
        Assert.Equal("BORC-PC1.lisans-istek", cagri.Arguments[0]);
        var (istek, hata) = CevrimdisiIstek.Ayristir(Convert.FromBase64String((string)cagri.Arguments[1]!));
        Assert.Equal((CevrimdisiIstekHatasi.Yok, "PC1"), (hata, istek!.Makine));
        // The status message appears only after the interop call is completed, so the page awaits
        // the download before reporting.
        indir.SetVoidResult();
        sayfa.WaitForAssertion(() => Assert.Contains("İstek dosyası indirildi.", sayfa.Find("[role=status]").TextContent));

        sayfa.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(
            Encoding.UTF8.GetBytes("""{"payload":"{}","sig":"AAAA","kid":"k1"}"""), "lisans.obtaza"));
        // The upload fails signature verification and the status shows as an alert-danger error.
        // Nothing is written to the offline license file.
        sayfa.WaitForAssertion(() => Assert.Contains("imzası doğrulanamadı", sayfa.Find("[role=status]").TextContent));
        Assert.Contains("alert-danger", sayfa.Find("[role=status]").ClassName);
        Assert.False(File.Exists(Path.Combine(_klasor, "cevrimdisi.obtaza")));
    }
}
