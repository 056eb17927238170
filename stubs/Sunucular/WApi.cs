// Stand-in: 019 CalsalorWApiMesajGonderici'nin WhatsApp mesajı gönderdiği dış mesaj API'si
// (POST {WApi:BaseUrl}/api/sessions/{oturum}/messages/send-text, başlık X-API-Key, gövde {to, body}).
// Gelen her mesajı tek satır JSON olarak "WApi:Dosya" ayarındaki dosyanın sonuna ekler; bir çalıştırma
// gönderilen mesajı (ör. parola sıfırlama bağlantısını) oradan geri okuyabilir.
namespace Sunucular;

using System.Text.Json;

/// <summary>WhatsApp metin mesajı gönderme uç noktası.</summary>
public static class WApi
{
    /// <summary>POST /api/sessions/{oturum}/messages/send-text: X-API-Key (ayarda "WApi:ApiKey" varsa ona eşit), to ve body dolu olmalı.</summary>
    public static void MapWApi(this WebApplication app)
    {
        string dosya = Path.GetFullPath(app.Configuration["WApi:Dosya"] ?? "wapi.jsonl");
        string? anahtar = app.Configuration["WApi:ApiKey"];

        app.MapPost("/api/sessions/{oturum:guid}/messages/send-text", async (Guid oturum, HttpRequest istek) =>
        {
            string gelen = istek.Headers["X-API-Key"].ToString();
            if (gelen.Length == 0 || (!string.IsNullOrEmpty(anahtar) && gelen != anahtar))
                return Results.Unauthorized();
            JsonElement govde;
            try { govde = (await JsonDocument.ParseAsync(istek.Body, cancellationToken: istek.HttpContext.RequestAborted)).RootElement; }
            catch (JsonException) { return Results.BadRequest(new { error = "gecersiz_json" }); }
            if (govde.ValueKind != JsonValueKind.Object
                || !govde.TryGetProperty("to", out var to) || string.IsNullOrWhiteSpace(to.GetString())
                || !govde.TryGetProperty("body", out var body) || string.IsNullOrWhiteSpace(body.GetString()))
                return Results.BadRequest(new { error = "to_body_zorunlu" });

            string id = Guid.NewGuid().ToString("N");
            string satir = JsonSerializer.Serialize(new { id, zaman = DateTimeOffset.UtcNow, oturum, to = to.GetString(), body = body.GetString() });
            await JsonSatirDosyasi.EkleAsync(dosya, satir);
            return Results.Ok(new { id });
        });
    }
}
