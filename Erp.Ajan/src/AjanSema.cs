using Erp.Ajan.Veri;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Erp.Ajan;

/// <summary>Ürünün ek şema betiği — <see cref="AjanSemaKurucu"/> Ajan şemasıyla birlikte kurar.</summary>
public sealed record AjanEkSema(string Betik);

/// <summary>Ajan'ın kendi şemasını kurar — veritabanını garantiler, ardından Ajan ve ürün ek betiklerini çalıştırır.</summary>
public sealed class AjanSemaKurucu : IHostedService
{
    private readonly AjanSql _sql;
    private readonly IAjanBaglanti _baglanti;
    private readonly AjanSecenekleri _secenekler;
    private readonly IEnumerable<AjanEkSema> _ekSemalar;
    private readonly ILogger<AjanSemaKurucu> _log;

    public AjanSemaKurucu(AjanSql sql, IAjanBaglanti b, AjanSecenekleri s, IEnumerable<AjanEkSema> ek, ILogger<AjanSemaKurucu> log) => (_sql, _baglanti, _secenekler, _ekSemalar, _log) = (sql, b, s, ek, log);

    public bool Hazir { get; private set; }
    public string? SonHata { get; private set; }

    /// <summary>Bağlantı yapılandırılmamışsa kurmadan false döner; hata olursa iletisini <see cref="SonHata"/>'ya yazar.</summary>
    public async Task<bool> KurAsync(CancellationToken ct)
    {
        if (!_sql.Yapilandirildi) { Hazir = false; return false; }
        try
        {
            await AjanSemasi.VeritabaniniGarantileAsync(_baglanti.BaglantiDizesi, ct);
            await AjanSemasi.KurAsync(_sql, _secenekler.TabloOneki, _ekSemalar.Select(e => e.Betik), ct);
            Hazir = true; SonHata = null;
            _log.LogInformation("Ajan şeması hazır ({Onek}_*).", _secenekler.TabloOneki);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Hazir = false; SonHata = e.Message;
            _log.LogError("Ajan şeması kurulamadı: {Mesaj}", e.Message);
        }
        return Hazir;
    }

    public Task StartAsync(CancellationToken ct) => KurAsync(ct); // şema kurulamasa bile servis çalışır (sağlık ekranı gösterilsin).

    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
