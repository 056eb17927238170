/*
 * Renders the offline licence panel: a heading and description, an expiry warning when the stored
 * payload is close to running out, a button that downloads a request file, and a file input that
 * imports the returned document. The stored payload is read from the shared CevrimdisiYuzey at
 * initialisation and again after every upload, so the warning follows what the store holds. Both
 * actions report through Bildir, which only sets the message text and alert class. The re-render
 * comes from the EventCallbacks being bound to this component. The clock comes from the Saat
 * parameter when given, otherwise from the system clock.
 */
using System.Globalization;

using ObtaZa.Core.Api;

using Erp.Licensing.Client.Gate;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Erp.Licensing.Client.Blazor;

public class CevrimdisiLisans : ComponentBase
{
    /// <summary>Sertleştirilmiş belge birkaç KB'dır; yükleme boyutu sınırını
    /// kendimiz uygularız.</summary>
    private const long EnBuyuk = 256L * 1024;

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IStringLocalizer<LisansStrings> L { get; set; } = null!;
    [Inject] private CevrimdisiYuzey Yuzey { get; set; } = null!;

    /// <summary>Saat geçitlerini testlerin sahteleyebilmesi için enjekte edilebilir.</summary>
    [Parameter]
    public TimeProvider? Saat { get; set; }

    /// <summary>
    /// Both the warning decision and the day count read the time through this property, so a
    /// test-supplied TimeProvider controls both.
    /// </summary>
    private TimeProvider Zaman => Saat ?? TimeProvider.System;

    /// <summary>Kayıtlı payload'u tutar; her <see cref="GovdeyiOku"/>'da
    /// yeniden okunur.</summary>
    private OfflinePayload? _govde;

    /// <summary>
    /// Null until the first download or upload, and no status alert is drawn while it is null.
    /// </summary>
    private string? _mesaj;
    /// <summary>
    /// Bootstrap alert class paired with _mesaj. It starts as alert-info.
    /// </summary>
    private string _sinif = "alert-info";

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can diff the tree. When the warning
    /// block is not drawn, its numbers 9–13 are simply skipped.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "calsalor-lisans-cevrimdisi");

        builder.OpenElement(2, "h3");
        builder.AddAttribute(3, "class", "h6");
        builder.AddContent(4, L["Lisans_Cevrimdisi_Baslik"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\r\n    ");

        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "text-secondary");
        builder.AddContent(8, L["Lisans_Cevrimdisi_Aciklama"].Value);
        builder.CloseElement();

        // Copied to a local so that the null check and the later uses see the same payload.
        var govde = _govde;
        if (govde is not null && CevrimdisiUyari.AzKaldiMi(govde, Zaman.GetUtcNow()))
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "alert alert-warning");
            builder.AddAttribute(11, "role", "alert");
            builder.AddMarkupContent(12, "<i class=\"bi bi-exclamation-triangle me-1\" aria-hidden=\"true\"></i>\r\n            ");
            // The date uses a fixed dd.MM.yyyy pattern in local time whatever the culture. Only
            // the surrounding template is formatted with the current culture, with the date as {0}
            // and the days from KalanGun as {1}.
            var bitis = govde.ExpiresAt.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            builder.AddContent(13, string.Format(
                CultureInfo.CurrentCulture,
                L["Lisans_Cevrimdisi_Bitiyor"].Value,
                bitis,
                CevrimdisiUyari.KalanGun(govde, Zaman.GetUtcNow())));
            builder.CloseElement();
        }

        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "class", "btn btn-outline-primary btn-sm");
        // Bound to this component, so the panel re-renders once IstekIndirAsync finishes and the
        // info message appears.
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IstekIndirAsync));
        builder.AddMarkupContent(18, "<i class=\"bi bi-file-earmark-arrow-down me-1\" aria-hidden=\"true\"></i>");
        builder.AddContent(19, L["Lisans_Cevrimdisi_IstekIndir"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(20, "\r\n\r\n    ");

        builder.OpenElement(21, "label");
        builder.AddAttribute(22, "class", "form-label mt-3 mb-1");
        builder.AddAttribute(23, "for", "calsalor-lisans-cevrimdisi-dosya");
        builder.AddContent(24, L["Lisans_Cevrimdisi_DosyaYukle"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n    ");

        builder.OpenComponent<InputFile>(26);
        builder.AddComponentParameter(27, "id", "calsalor-lisans-cevrimdisi-dosya");
        builder.AddComponentParameter(28, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, DosyaYuklendiAsync));
        // accept only filters the browser's file picker. The size limit and the import result are
        // checked after upload.
        builder.AddComponentParameter(29, "accept", ".obtaza,application/json");
        builder.AddComponentParameter(30, "class", "form-control form-control-sm");
        builder.CloseComponent();

        if (_mesaj is not null)
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", $"alert {_sinif} mt-2 mb-0");
            builder.AddAttribute(33, "role", "status");
            builder.AddContent(34, _mesaj);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Reads the stored payload once so that the expiry warning can show on the first render.
    /// </summary>
    protected override void OnInitialized() => GovdeyiOku();

    private void GovdeyiOku()
    {
        // Yalnızca CİHAZA UYGUN belge gösterilir; başka bir cihaza ait belge
        // listede anlamsız bir satır olarak görünmesin.
        _govde = Yuzey.GecerliGovde();
    }

    private async Task IstekIndirAsync()
    {
        // Built from the shared options. Its file name and base64-encoded bytes are handed to the
        // page's download function before the ready message is set.
        var istek = CevrimdisiIstekUretici.Olustur(Yuzey.Secenekler);
        // Relies on a page-level JavaScript function named obtazaIndir that takes a file name and
        // base64 content.
        await JS.InvokeVoidAsync(
            "obtazaIndir",
            CevrimdisiIstekUretici.DosyaAdi(istek),
            Convert.ToBase64String(CevrimdisiIstekUretici.Baytlar(istek)));
        Bildir(L["Lisans_Cevrimdisi_IstekHazir"].Value, "alert-info");
    }

    private async Task DosyaYuklendiAsync(InputFileChangeEventArgs e)
    {
        try
        {
            // The browser stream refuses files larger than EnBuyuk (256 KB). That failure is an
            // IOException and ends in the catch below with the broken-file message.
            await using var akis = e.File.OpenReadStream(maxAllowedSize: EnBuyuk);
            using var bellek = new MemoryStream();
            // The whole file is buffered because the store's import takes a byte array.
            await akis.CopyToAsync(bellek);

            var sonuc = Yuzey.Depo.IceAktar(bellek.ToArray());
            // Only Tamam shows as success. Every other result shows as an error, including values
            // that fall through to Lisans_Cevrimdisi_Bozuk.
            Bildir(L[Anahtar(sonuc)].Value, sonuc == CevrimdisiIceAktarma.Tamam ? "alert-success" : "alert-danger");
            // Re-read after every import, successful or not, so the warning reflects the store now
            // rather than the payload loaded at initialisation.
            GovdeyiOku();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // Read failures and invalid stream operations share the broken-file message. Other
            // exceptions propagate.
            Bildir(L["Lisans_Cevrimdisi_Bozuk"].Value, "alert-danger");
        }
    }

    /// <summary>Dosya ayrıştırma sonucu → ekrandaki iletinin anahtarı; imza
    /// çürük ile bozuk dosya aynı kaderi paylaşır (zarfı okuyamıyor).</summary>
    private static string Anahtar(CevrimdisiIceAktarma sonuc) => sonuc switch
    {
        CevrimdisiIceAktarma.Tamam => "Lisans_Cevrimdisi_Yuklendi",
        CevrimdisiIceAktarma.BaskaCihaz => "Lisans_Cevrimdisi_BaskaCihaz",
        CevrimdisiIceAktarma.SuresiGecmis => "Lisans_Cevrimdisi_SuresiGecmis",
        CevrimdisiIceAktarma.Yazilamadi => "Lisans_Cevrimdisi_Yazilamadi",
        CevrimdisiIceAktarma.IptalEdilmis => "Lisans_Cevrimdisi_Iptal",
        _ => "Lisans_Cevrimdisi_Bozuk",
    };

    /// <summary>
    /// Only stores state. Both callers run inside component-bound EventCallbacks, which re-render
    /// afterwards.
    /// </summary>
    private void Bildir(string mesaj, string sinif)
    {
        _mesaj = mesaj;
        _sinif = sinif;
    }
}
