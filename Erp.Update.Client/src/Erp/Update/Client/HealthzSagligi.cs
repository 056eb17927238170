/*
 * Runs one GET against a health endpoint and passes the status code and body to
 * SaglikDegerlendirme.Degerlendir, which decides the outcome. Network errors and timeouts are
 * logged and leave the code null, which evaluates as unreachable. Cancellation by the caller
 * propagates instead. A rejection is logged as information, and a pass that carries a warning is
 * logged as a warning.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Erp.Update.Client;

/// <summary>
/// <see cref="IGuncellemeSagligi"/>′nin HTTP gerçeklemesi. HTTP kodu, gövde ve ulaşamama ayrı
/// sebeplere düşer (<see cref="SaglikDegerlendirme.SebepUlasilamadi"/>/<see cref="SaglikDegerlendirme.SebepHttp"/>
/// /<see cref="SaglikDegerlendirme.SebepGovde"/>).
/// </summary>
public sealed class HealthzSagligi : IGuncellemeSagligi
{
    /// <summary>DI’da istemciye atanacak isim.</summary>
    public const string HttpClientName = "ErpUpdateSaglik";

    private readonly HttpClient _http;
    private readonly ILogger _log;

    public HealthzSagligi(HttpClient http, ILogger<HealthzSagligi>? logger = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _log = logger ?? NullLogger<HealthzSagligi>.Instance;
    }

    /// <inheritdoc />
    public async Task<SaglikSonucu> DenetleAsync(Uri healthz, string beklenenSurum,
        string? beklenenUrun = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(healthz);

        // These stay null unless set. If a status arrives but reading the body fails, the code is
        // kept and the body is null, so a 200 evaluates as bad body and a 500 as an HTTP
        // rejection.
        int? kod = null;
        string? govde = null;
        try
        {
            using var resp = await _http.GetAsync(healthz, HttpCompletionOption.ResponseContentRead, ct)
                .ConfigureAwait(false);
            kod = (int)resp.StatusCode;

            govde = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // çağıranın iptali — "ulaşılamadı" diye yutulmaz
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        {
            // sebep günlüğe düşer; sonuç aşağıda "ulaşılamadı" olarak değerlendirilir
            _log.LogDebug(ex, "Sağlık yoklaması başarısız: {Adres}", healthz);
        }

        // The evaluation runs on every path that does not throw, including failed probes.
        var sonuc = SaglikDegerlendirme.Degerlendir(kod, govde, beklenenSurum, beklenenUrun);
        // The log shows both expected and seen values, with "-" standing in for absent ones.
        if (!sonuc.Saglikli)
            _log.LogInformation(
                "Sağlık kapısı geçilemedi ({Sebep}); beklenen {BeklenenUrun} {Beklenen}, görülen {GorulenUrun} {Gorulen}.",
                sonuc.Sebep, beklenenUrun ?? "-", beklenenSurum, sonuc.GorulenUrun ?? "-", sonuc.GorulenSurum ?? "-");
        else if (sonuc.Uyari is not null)
            _log.LogWarning(
                "Sağlık kapısı geçti ama {Uyari}: {Adres} cevabı `urun` alanı taşımıyor (K40 öncesi ürün); beklenen {BeklenenUrun}.",
                sonuc.Uyari, healthz, beklenenUrun ?? "-");
        return sonuc;
    }
}
