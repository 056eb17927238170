using System.Globalization;
using BorcTakip.Core.Calisma;
using BorcTakip.Core.Isler;
using Erp.Onay.Istemci;
using Microsoft.Extensions.Logging;

namespace BorcTakip.App.Altyapi;

/// <summary>
/// Dış onay servisinin (LogoSurec) kararını çalışmaya işler: webhook olayı ya da elle durum yenileme.
/// Onaylanan çalışma <c>onay</c> + <c>disOnay</c> parametreleriyle uygulanır; reddedilen ya da iptal
/// edilen çalışma reddedilir.
/// </summary>
public sealed class LogoSurecOnaySonuclari(
    IKapamaCalismaDeposu depo,
    IErpOnayIstemcisi istemci,
    KapamaPaneli panel,
    BorcKapamaIsi isi,
    ILogger<LogoSurecOnaySonuclari> log)
{
    /// <summary>Çalışmanın dış sürecinin durumunu sorar ve sonuçlandıysa işler; dış süreci yoksa null.</summary>
    public async Task<SurecDurumu?> DurumYenileAsync(Guid calismaId, CancellationToken ct = default)
    {
        var c = await depo.GetirAsync(calismaId, ct);
        if (c?.LogoSurecId is not int surecId) return null;
        var durum = await istemci.DurumAsync(surecId, ct);
        if (durum.Sonuclandi) await IsleAsync(c, durum.Durum, null, null, ct);
        return durum;
    }

    /// <summary>Webhook'un teslim ettiği olay: kaydı çalışmanın kimliği olan ve süreci eşleşen çalışmaya işlenir.</summary>
    public async Task OlayIsleAsync(OnayOlayi olay, CancellationToken ct = default)
    {
        if (olay.Olay == OnayOlayTuru.AdimDegisti || !Guid.TryParse(olay.DisKayitNo, out var id)) return;
        var c = await depo.GetirAsync(id, ct);
        if (c is null || c.LogoSurecId != olay.SurecId)
        {
            log.LogWarning("Onay olayı eşleşmedi: süreç #{Surec} kayıt {Kayit}.", olay.SurecId, olay.DisKayitNo);
            return;
        }
        var durum = olay.Olay switch
        {
            OnayOlayTuru.Onaylandi => "onaylandi",
            OnayOlayTuru.Reddedildi => "reddedildi",
            OnayOlayTuru.Iptal => "iptal",
            _ => olay.Durum,
        };
        await IsleAsync(c, durum, olay.SonIslemYapan, olay.SonYorum, ct);
    }

    private async Task IsleAsync(KapamaCalismasi c, string durum, string? kim, string? yorum, CancellationToken ct)
    {
        // Yalnız hâlâ onay bekleyen çalışma işlenir; aynı karar ikinci kez gelirse bir şey olmaz.
        if (c.Durum != CalismaDurumu.OnayBekliyor) return;
        var surec = c.LogoSurecId!.Value.ToString(CultureInfo.InvariantCulture);
        kim = string.IsNullOrWhiteSpace(kim) ? "LogoSurec" : "LogoSurec: " + kim;
        if (durum == "onaylandi")
        {
            var sonuc = await panel.CalistirAsync(new()
            {
                [BorcKapamaIsi.P.Onay] = c.Id.ToString(),
                [BorcKapamaIsi.P.DisOnay] = surec,
            }, kim, ct);
            log.LogInformation("LogoSurec süreci #{Surec} onaylandı: {Durum} {Ozet}", surec, sonuc.Durum, sonuc.Ozet ?? sonuc.Hata);
            if (sonuc.Mesgul) throw new InvalidOperationException("Başka bir kapama çalışıyor; onay sonra yeniden işlenecek.");
        }
        else if (durum is "reddedildi" or "iptal")
            await isi.ReddetAsync(c.Id, kim, yorum, ct, disOnay: true);
    }
}
