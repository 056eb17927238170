/*
 * Writes the updater setting soon after startup and then on a timer. The early loop retries only
 * while YazAsync returns AnahtarYok and DurumAsync reports Ulasilamadi. Any other result ends that
 * loop, and a PeriodicTimer then calls YazAsync at the configured interval.
 */
using Erp.Ajan.Lisans;
using Microsoft.Extensions.Hosting;

namespace Erp.Ajan.Guncelleme;

// Güncelleyici ayarını açılışta kısa beklemelerle birkaç kez, sonra periyodik olarak yazar.
public sealed class GuncelleyiciAyarBaslatici : BackgroundService
{
    // açılıştaki deneme beklemeleri; sonrası periyodik
    private static readonly TimeSpan[] IlkBeklemeler = [TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2)];

    private GuncelleyiciAyarYazici yazici;
    private AjanSecenekleri secenekler;
    private TimeProvider saat;

    public GuncelleyiciAyarBaslatici(GuncelleyiciAyarYazici yazici, AjanSecenekleri s, TimeProvider saat)
    {
        this.yazici = yazici;
        this.secenekler = s;
        this.saat = saat;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // If cancellation happens during any wait or write, the service ends without an error.
        try
        {
            foreach (var bekle in IlkBeklemeler)
            {
                // The waits run one after another, so the attempts come about 10 s, 40 s and 160 s
                // after startup.
                await Task.Delay(bekle, saat, ct);
                // anahtar yoksa ve otomatik kayda ulaşılamadıysa yeniden dene; aksi hâlde dur
                if (await yazici.YazAsync(ct) != GuncelleyiciYazmaSonucu.AnahtarYok ||
                    (await yazici.DurumAsync(ct)).Otomatik != OtomatikKayitDurumu.Ulasilamadi)
                    break;
            }
            // Example: a 1-minute setting becomes 5 minutes, and 30 minutes is used as it is.
            var aralik = secenekler.GuncelleyiciTazelemeAraligi < TimeSpan.FromMinutes(5) ? TimeSpan.FromMinutes(5)
                : secenekler.GuncelleyiciTazelemeAraligi;
            using var t = new PeriodicTimer(aralik, saat);
            while (await t.WaitForNextTickAsync(ct))
                await yazici.YazAsync(ct);
        }
        catch (OperationCanceledException) { }
    }
}
