// Stand-in: 019 CalsalorPostaEpostaGonderici'nin e-posta gönderdiği dış posta API'si (POST {ErpPosta:BaseUrl}/api/v1/send,
// başlık X-Api-Key). Gelen her iletiyi tek satır JSON olarak "PostaApi:Dosya" ayarındaki dosyanın sonuna ekler;
// bir çalıştırma gönderilen e-postayı (ör. parola sıfırlama bağlantısını) oradan geri okuyabilir.
namespace Sunucular;

using System.Text.Json;

/// <summary>E-posta gönderme uç noktası.</summary>
public static class PostaApi
{
    /// <summary>POST /api/v1/send: X-Api-Key (ayarda "PostaApi:ApiKey" varsa ona eşit) ve alici/konu dolu olmalı.</summary>
    public static void MapPostaApi(this WebApplication app)
    {
        string dosya = Path.GetFullPath(app.Configuration["PostaApi:Dosya"] ?? "posta.jsonl");
        string? anahtar = app.Configuration["PostaApi:ApiKey"];

        app.MapPost("/api/v1/send", async (HttpRequest istek) =>
        {
            string gelen = istek.Headers["X-Api-Key"].ToString();
            if (gelen.Length == 0 || (!string.IsNullOrEmpty(anahtar) && gelen != anahtar))
                return Results.Unauthorized();
            JsonElement govde;
            try { govde = (await JsonDocument.ParseAsync(istek.Body, cancellationToken: istek.HttpContext.RequestAborted)).RootElement; }
            catch (JsonException) { return Results.BadRequest(new { error = "gecersiz_json" }); }
            if (govde.ValueKind != JsonValueKind.Object
                || !govde.TryGetProperty("alici", out var alici) || string.IsNullOrWhiteSpace(alici.GetString())
                || !govde.TryGetProperty("konu", out var konu) || string.IsNullOrWhiteSpace(konu.GetString()))
                return Results.BadRequest(new { error = "alici_konu_zorunlu" });

            string id = Guid.NewGuid().ToString("N");
            string satir = JsonSerializer.Serialize(new { id, zaman = DateTimeOffset.UtcNow, idempotencyKey = istek.Headers["Idempotency-Key"].ToString(), ileti = govde });
            await JsonSatirDosyasi.EkleAsync(dosya, satir);
            return Results.Ok(new { id });
        });
    }
}
