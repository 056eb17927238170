// Stand-in: 015 ERP.Logging CloudUploadSink'in log gönderdiği bulut uç noktası ({CloudBaseUrl}/api/logs/batch).
// Gelen her batch'i tek satır JSON olarak "LogYukleme:Dosya" ayarındaki dosyanın sonuna ekler;
// bir çalıştırma gönderilenleri oradan geri okuyabilir.
namespace Sunucular;

using System.Text.Json;

/// <summary>Log batch yükleme uç noktası.</summary>
public static class LogYukleme
{
    /// <summary>POST /api/logs/batch: gövde geçerli JSON ise dosyaya bir satır olarak eklenir.</summary>
    public static void MapLogYukleme(this WebApplication app)
    {
        string dosya = Path.GetFullPath(app.Configuration["LogYukleme:Dosya"] ?? "log-batches.jsonl");

        app.MapPost("/api/logs/batch", async (HttpRequest istek) =>
        {
            JsonDocument belge;
            try
            {
                belge = await JsonDocument.ParseAsync(istek.Body, cancellationToken: istek.HttpContext.RequestAborted);
            }
            catch (JsonException)
            {
                return Results.BadRequest(new { error = "gecersiz_json" });
            }

            using (belge)
            {
                if (!belge.RootElement.TryGetProperty("batch", out JsonElement batch) || batch.ValueKind != JsonValueKind.Array)
                {
                    return Results.BadRequest(new { error = "batch_yok" });
                }

                string satir = JsonSerializer.Serialize(belge.RootElement);
                await JsonSatirDosyasi.EkleAsync(dosya, satir);

                return Results.Ok(new { alindi = batch.GetArrayLength() });
            }
        });
    }
}
