// Stand-in: 004 Erp.Licensing.Client'in konuştuğu lisans sunucusu ({ServerUrl}/api/v1/...).
// HER ZAMAN reddeder: enroll, activate, validate, heartbeat, consume, release, deactivate, offline,
// revocations dahil her /api/v1/* çağrısına 403 ve istemcinin çözdüğü hata gövdesiyle
// ({"error":..,"field":..,"scope":..}) yanıt verir. Hiçbir anahtar, grant ya da imzalı yanıt
// üretmez; bunu değiştiren bir ayar yoktur.
namespace Sunucular;

/// <summary>Her lisans çağrısını reddeden lisans sunucusu.</summary>
public static class LisansSunucusu
{
    public static void MapLisansSunucusu(this WebApplication app)
    {
        app.Map("/api/v1/{**yol}", (string? yol, ILoggerFactory log) =>
        {
            // Kapsam olarak yolun ilk parçası döner (ör. "activate", "installations", "offline").
            var kapsam = (yol ?? "").Split('/', 2)[0];
            log.CreateLogger("LisansSunucusu").LogInformation("Lisans çağrısı reddedildi: /api/v1/{Yol}", yol);
            return Results.Json(new { error = "license_refused", field = (string?)null, scope = kapsam }, statusCode: StatusCodes.Status403Forbidden);
        });
    }
}
