/*
 * Registers the approval client with dependency injection and maps a POST webhook endpoint that
 * checks a signature before passing the parsed event to a caller-supplied handler. Settings bind
 * from a configuration section. On each request the webhook reads them through
 * IErpOnayAyarSaglayici. It then checks the X-Erp-Onay-Zaman and X-Erp-Onay-Imza headers against
 * the raw body, and only then deserialises that body into OnayOlayi.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Erp.Onay.Istemci;

public static class ErpOnayUzantilari
{
    public static IServiceCollection AddErpOnayIstemcisi(
        this IServiceCollection services, IConfiguration yapilandirma, string bolum = "ErpOnay")
    {
        services.Configure<ErpOnayAyarlari>(yapilandirma.GetSection(bolum));
        services.AddHttpClient("erp-onay");
        // TryAdd leaves an earlier registration in place, letting a host supply its own settings
        // provider or client.
        services.TryAddSingleton<IErpOnayAyarSaglayici, YapilandirmaAyarSaglayici>();
        services.TryAddSingleton<IErpOnayIstemcisi, ErpOnayIstemcisi>();
        return services;
    }

    public static RouteHandlerBuilder MapErpOnayWebhook(
        this IEndpointRouteBuilder app,
        Func<OnayOlayi, IServiceProvider, CancellationToken, Task> isle,
        string yol = "/api/onay/webhook")
    {
        ArgumentNullException.ThrowIfNull(isle);
        return app.MapPost(yol, async (HttpContext ctx) =>
        {
            var sp = ctx.RequestServices;
            var ct = ctx.RequestAborted;
            var log = sp.GetService<ILoggerFactory>()?.CreateLogger("Erp.Onay.Istemci.Webhook");

            string govde;
            // The body is read to a string once because the same text feeds both the signature
            // check and deserialisation.
            using (var okuyucu = new StreamReader(ctx.Request.Body))
                govde = await okuyucu.ReadToEndAsync(ct);

            var ayar = await sp.GetRequiredService<IErpOnayAyarSaglayici>().GetirAsync(ct);
            // A tolerance of zero or less falls back to 10 minutes, so ImzaToleransDk 0 gives a
            // 10-minute window.
            var tolerans = TimeSpan.FromMinutes(ayar.ImzaToleransDk > 0 ? ayar.ImzaToleransDk : 10);
            if (!ErpOnayImza.Dogrula(ayar.WebhookSirri,
                    ctx.Request.Headers["X-Erp-Onay-Zaman"], ctx.Request.Headers["X-Erp-Onay-Imza"],
                    govde, DateTimeOffset.UtcNow, tolerans))
            {
                log?.LogWarning("Onay webhook'u reddedildi: imza/zaman geçersiz ya da webhook sırrı tanımlı değil.");
                return Results.Json(new { hata = "imza gecersiz" }, statusCode: 401);
            }

            OnayOlayi? olay;
            try { olay = System.Text.Json.JsonSerializer.Deserialize<OnayOlayi>(govde, ErpOnayIstemcisi.Json); }
            catch (System.Text.Json.JsonException) { olay = null; }
            // Malformed JSON, a null result or a SurecId of zero or less all return 400 without
            // calling the handler.
            if (olay is null || olay.SurecId <= 0)
                return Results.Json(new { hata = "govde gecersiz" }, statusCode: 400);

            await isle(olay, sp, ct);

            log?.LogInformation("Onay webhook'u işlendi: {Olay} süreç #{SurecId} kayıt {Kayit} (teslim {Teslim}).",
                olay.Olay, olay.SurecId, olay.DisKayitNo, olay.TeslimId);
            return Results.Ok(new { tamam = true });
        }).AllowAnonymous().DisableAntiforgery();
    }
}
