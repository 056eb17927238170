using Erp.Ajan;
using Erp.Ajan.Ayarlar;
using Microsoft.Extensions.Hosting;

namespace BorcTakip.App.Altyapi;

/// <summary>
/// İlk kurulum sihirbazının bitip bitmediği (<c>Kurulum.Tamam</c> ayarı). Açılışta şema kurulduktan
/// sonra okunur; sihirbaz bitince <see cref="TamamlaAsync"/> yazar.
/// </summary>
public sealed class KurulumDurumu(AjanAyarlari ayarlar, AjanSemaKurucu sema) : IHostedService
{
    public const string Anahtar = "Kurulum.Tamam";

    /// <summary>Kurulum tamamlandıysa true; menü ve sayfalar buna bakar.</summary>
    public bool Tamam { get; private set; }

    /// <summary>Kurulumu tamamlandı olarak kaydeder.</summary>
    public async Task TamamlaAsync(CancellationToken ct = default)
    {
        await ayarlar.MantiksalYazAsync(Anahtar, true, ct);
        Tamam = true;
    }

    /// <summary>Şema hazırsa kayıtlı durumu okur (şema kurucudan sonra başlar).</summary>
    public async Task StartAsync(CancellationToken ct)
    {
        if (sema.Hazir) Tamam = await ayarlar.MantiksalAsync(Anahtar, false, ct);
    }

    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
